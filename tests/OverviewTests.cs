using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;
using Xunit;

/// <summary>The HVAC overview: one entity listing several HVAC devices.</summary>
public class OverviewTests
{
    private static CPLLCSDKPairedHVACOverview overview()
    {
        var platform = new CPLLCSDKPlatform(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice { Name = "Test" }, "Test", "Test");
        return new CPLLCSDKPairedHVACOverview(platform, new SOLNOTECBaseDevice { ID = "all", Name = "All" });
    }

    private static CPLLCHVACDevice hvac(string id, string name, double temp)
    {
        var device = new CPLLCHVACDevice { ID = id, Name = name, currentMode = "Heat", currentTemp = temp };
        device.heat.value = 20;
        device.cool.value = 24;
        return device;
    }

    [Fact]
    public void ListsEachDeviceAndRaisesTheChangeOnlyForANewDeviceAfterItWasApplied()
    {
        var entity = overview();
        entity.addDevice(hvac("a", "Hall", 21.5));
        Assert.Equal(0, entity.DefinitionVersion);
        Assert.Null(entity.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Create, "Request.Attributes", null));
        Assert.False(entity.CommandHandlers.ContainsKey("sync"));

        var errors = entity.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Create, "Start", new Dictionary<string, DriverEntityValue?>());
        Assert.Empty(errors);
        Assert.True(entity.CommandHandlers.ContainsKey("sync"));
        Assert.Equal(1, entity.DefinitionVersion);

        var kitchen = hvac("b", "Kitchen", 19);
        entity.addDevice(kitchen);
        entity.addDevice(kitchen);
        Assert.Equal(2, entity.DefinitionVersion);
        Assert.Equal(new[] { "a", "b" }, entity.PropertyValues["devices"]);
        Assert.Equal(("Hall", "Heat", 21.5, 20d, 24d), ((string)entity.PropertyValues["a.name"], (string)entity.PropertyValues["a.mode"], (double)entity.PropertyValues["a.temperature"], (double)entity.PropertyValues["a.heatSetPoint"], (double)entity.PropertyValues["a.coolSetPoint"]));
        Assert.Equal("Kitchen", entity.PropertyValues["b.name"]);
    }

    [Fact]
    public void UpdateRefreshesARowAndSetNameRenamesIt()
    {
        var entity = overview();
        var hall = hvac("a", "Hall", 21.5);
        entity.addDevice(hall);
        hall.currentTemp = 22.5;
        hall.currentMode = "Cool";
        entity.update(hall);
        Assert.Equal((22.5, "Cool"), ((double)entity.PropertyValues["a.temperature"], (string)entity.PropertyValues["a.mode"]));
        entity.setName(hall, "Upstairs");
        Assert.Equal("Upstairs", entity.PropertyValues["a.name"]);
        entity.updateDevice(new SOLNOTECBaseDevice { ID = "all", Name = "Everywhere" });
        Assert.Equal("Paired HVAC Overview: Everywhere", entity.ToString());
    }
}
