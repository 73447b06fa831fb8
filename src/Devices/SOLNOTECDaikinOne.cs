/*
 * Finds Daikin One thermostats on the local network and keeps their state current by polling them.
 * Link cleans up the manual address list, runs one discovery pass (mDNS browse plus probing the
 * manual addresses) and then starts a periodic poll. On each poll tick, oneResponseTimedOut may
 * run discovery again, polls every known thermostat through CheckStatus, and reports success or
 * failure to the poller. thisLock guards the thermostat list, the manual addresses and the
 * initialized flag, setupLock keeps discovery passes from overlapping, and _disposeRequested lets
 * work already in progress stop after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECDaikinOne : SOLNOTECBaseActions
    {

        #region " Constructor "


        /// <summary>
        /// The mDNS service type browsed during discovery; hubs are then picked out from the
        /// results by their TXT records.
        /// </summary>
        public const string cService = "_http._tcp";

        /// <summary>
        /// Order matters: the first port is used when an mDNS record has no port, and portless
        /// manual addresses are probed in this order, stopping at the first one that answers.
        /// </summary>
        public static readonly int[] cPorts = new int[] { 8081, 80 };



        /// <summary>
        /// On every tenth poll tick, discovery runs even when all thermostats are healthy, so
        /// thermostats that have moved or been added are picked up.
        /// </summary>
        public const int cSearchEvery = 10;

        private bool initialized;

        /// <summary>
        /// Counts poll ticks for the cSearchEvery check; it only ever increases.
        /// </summary>
        private int _searchCounter;

        /// <summary>
        /// Volatile so that discovery and poll code on other threads see a Dispose promptly and
        /// stop adding or polling thermostats.
        /// </summary>
        private volatile bool _disposeRequested;



        private int _discoverySeconds = 3;

        /// <summary>
        /// The number of failed polls in a row before a thermostat is marked unavailable; with the
        /// default of 2, one failure leaves it available and the second marks it unavailable.
        /// </summary>
        private int _missedPolls = 2;




        private readonly object thisLock = new object();

        /// <summary>
        /// Held for a whole discovery pass, so a Link call and a poll tick cannot run Discover at
        /// the same time and create duplicate thermostats.
        /// </summary>
        private readonly object setupLock = new object();

        private List<string> manualAddresses = new List<string>();

        private readonly SOLNOTECPolling polling = new SOLNOTECPolling();



        public SOLNOTECDaikinOne()
        {
            // constructor
            polling.onTimedout = oneResponseTimedOut;
            polling.backoffMaximum = 60;
        }


        private readonly List<DaikinOneThermostat> knownThermostats = new List<DaikinOneThermostat>();

        public List<DaikinOneThermostat> Thermostats
        {
            get
            {
                lock (thisLock)
                {
                    // Returns a copy made under the lock, so callers can loop over it while
                    // discovery adds to the real list.
                    return knownThermostats.ToList();
                }
            }
        }

        public int discoverySeconds
        {
            get { return _discoverySeconds; }
            set { _discoverySeconds = value; }
        }

        public int missedPolls
        {
            get { return _missedPolls; }
            set { _missedPolls = value; }
        }

        #endregion


        #region " Cleanup "

        public override void Dispose()
        {
            onConsole?.Invoke($"{nameof(Dispose)}");

            try
            {


                // Set first so that a Discover or GetOrCreateThermostat still running drops any
                // thermostat it is about to add, instead of adding it to a disposed controller.
                _disposeRequested = true;

                polling.Dispose();


                foreach (var Thermostat in Thermostats)
                {
                    Thermostat.Dispose();
                }

                isLinked = false;

            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(Dispose)}", ex);
            }
        }

        #endregion

        #region " Initialization "

        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke($"{nameof(setConsole)}");
            polling.onConsole = console;

            // Thermostats created later get the console at construction in GetOrCreateThermostat;
            // this loop updates the ones that already exist.
            foreach (var Thermostat in Thermostats)
            {
                Thermostat.SetConsole(console);
            }
        }


        #endregion


        public void Link(IEnumerable<string> addresses = null)
        {
            onConsole?.Invoke($"{nameof(Link)}: Start discovery every {pollingSeconds} seconds");
            try
            {
                onBegin?.Invoke();


                var addressesList = (addresses ?? new string[0])
                    .Select(address => (address ?? string.Empty).Replace("http://", string.Empty)
                                                                 .Replace("https://", string.Empty)
                                                                 .Trim()
                                                                 .TrimEnd('/'))
                    .Where(address => address != string.Empty)
                    .Distinct()
                    .ToList();

                foreach (var address in addressesList.Where(address => !isAddress(address)))
                {
                    onConsole?.Invoke($"{nameof(Link)}: Skipping invalid configured thermostat IP '{address}'");
                    onInvalidIP?.Invoke();
                }

                lock (thisLock)
                {
                    // Only entries that pass isAddress are kept; the invalid ones have already
                    // been reported above and are left out.
                    manualAddresses = addressesList.Where(isAddress).ToList();
                }


                var _initialized = false;


                lock (thisLock)
                {
                    // Read before Discover runs: on the first Link it is false, so thermostats
                    // found in this pass are announced below all at once and not one by one from
                    // GetOrCreateThermostat.
                    _initialized = this.initialized;
                }




                Discover();




                if (_disposeRequested)
                    return;



                lock (thisLock)
                {
                    // From here on, GetOrCreateThermostat raises the add event itself for each
                    // thermostat it adds later, whether from polling discovery or a later Link.
                    this.initialized = true;
                }


                var thermostats = Thermostats;


                if (!_initialized)
                {
                    foreach (var Thermostat in thermostats)
                    {
                        onThermostatAdd(Thermostat);
                    }
                }


                if (thermostats.Count == 0)
                {
                    onError?.Invoke($"{nameof(Link)}: Daikin One thermostats were not found via mDNS or manual address list");
                }


                isLinked = true;
                // A thermostat created during discovery has already answered one poll; isOnline
                // becomes true if any known thermostat is available.
                isOnline = thermostats.Any(thermostat => thermostat.isAvailable);
                polling.Start(pollingSeconds);
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(Link)}", ex);
            }
            finally
            {
                onEnd?.Invoke();
            }
        }

        public static bool isAddress(string address)
        {
            var parts = (address ?? string.Empty).Split(':');
            // Accepts only a dotted four-part IPv4 address, optionally followed by one port; host
            // names and IPv6 are rejected.
            if (parts.Length > 2 || parts[0].Split('.').Length != 4 || !System.Net.IPAddress.TryParse(parts[0], out _))
                return false;

            return parts.Length == 1 || (int.TryParse(parts[1], out var port) && port > 0 && port < 65536);
        }


        #region " Discover "

        private void Discover()
        {
            onConsole?.Invoke($"{nameof(Discover)}");

            lock (setupLock)
            {
                try
                {
                    if (_disposeRequested)
                        return;



                    List<string> currentManualAddresses;
                    lock (thisLock)
                    {
                        currentManualAddresses = manualAddresses.ToList();
                    }

                    List<SOLNOTECMdnsService> services;
                    using (var mdns = new SOLNOTECMdns() { onConsole = onConsole, onException = onException })
                    {
                        // Browses for at least one second, even when discoverySeconds is set to
                        // zero or less; a null result is treated as no services.
                        services = mdns.Browse(cService, Math.Max(1, discoverySeconds)) ?? new List<SOLNOTECMdnsService>();
                    }

                    var discoveredAddresses = new List<string>();
                    foreach (var service in services.Where(IsHubService))
                    {
                        // The serial number is cleaned up (colons and "-2" removed, upper case)
                        // and used as the thermostat ID, so the same hub keeps one identity even
                        // when its address changes.
                        var serialNumber = GetTxt(service, "serialNumber")
                            .Replace(":", string.Empty)
                            .Replace("-2", string.Empty)
                            .ToUpperInvariant();

                        var port = service.Port > 0 ? service.Port : cPorts[0];
                        var url = $"http://{service.Address}:{port}";

                        // A hub whose first poll fails is not added to discoveredAddresses, so a
                        // manual entry for the same IP is still tried below.
                        if (GetOrCreateThermostat(serialNumber != string.Empty ? serialNumber : service.Address, url, serialNumber) != null)
                            discoveredAddresses.Add(service.Address);
                    }


                    foreach (var manualAddress in currentManualAddresses)
                    {
                        var parts = manualAddress.Split(':');
                        var address = parts[0];


                        if (discoveredAddresses.Contains(address))
                            continue;


                        // A portless manual address that an existing thermostat already covers is
                        // skipped, so the port already bound for that host is not probed again or
                        // replaced.
                        if (!manualAddress.Contains(":") && Thermostats.Any(device => device.MatchesAddress(address)))
                            continue;


                        // With an explicit port, only that URL is tried; without one, port 8081 is
                        // tried and then port 80, and Any stops at the first success.
                        var urls = manualAddress.Contains(":") ? new[] { $"http://{manualAddress}" } : cPorts.Select(port => $"http://{manualAddress}:{port}").ToArray();
                        if (!urls.Any(url => GetOrCreateThermostat(manualAddress, url) != null))
                            onConsole?.Invoke($"{nameof(Discover)}: Manual thermostat IP '{manualAddress}' is not reachable on port 8081 or 80");
                    }
                }


                catch (Exception ex)
                {
                    onException?.Invoke($"{nameof(Discover)}", ex);
                }
            }
        }

        private static string GetTxt(SOLNOTECMdnsService service, string key)
        {
            return service?.Txt != null && service.Txt.TryGetValue(key, out var value) ? (value ?? string.Empty).Trim() : string.Empty;
        }

        private static bool IsHubService(SOLNOTECMdnsService service)
        {
            if (string.IsNullOrEmpty(service?.Address) || GetTxt(service, "serialNumber") == string.Empty)
                return false;


            var model = GetTxt(service, "model").ToLowerInvariant();
            // Only these model values are taken as Daikin One hubs; records missing an address or
            // serial number are ignored before this check.
            return model == "craig" || model == "ct80" || model == "splitcore";
        }

        private DaikinOneThermostat GetOrCreateThermostat(string key, string url, string serialNumber = "")
        {
            onConsole?.Invoke($"{nameof(GetOrCreateThermostat)}: {key} => {url}");

            var address = GetAddress(url);


            DaikinOneThermostat thermostat;
            lock (thisLock)
            {
                // An existing thermostat is matched first by ID, then by host, then by full URL,
                // so a hub found again by serial number at a new IP is updated in place and not
                // duplicated.
                thermostat = knownThermostats.FirstOrDefault(device => device.ID == key) ?? knownThermostats.FirstOrDefault(device => device.MatchesAddress(address)) ?? knownThermostats.FirstOrDefault(device => device.MatchesURL(url));
            }


            if (thermostat != null)
            {


                // True for a portless manual address whose host matches the thermostat's current
                // URL; in that case the URL that was already bound is kept.
                var conflictingManualAddress = serialNumber == string.Empty && !key.Contains(":") && GetAddress(thermostat.Url) == address;
                if (!SameEndpoint(thermostat.Url, url) && !conflictingManualAddress)
                    thermostat.Bind(url);
                // A serial number from mDNS fills MAC only when MAC is still empty, so a value
                // that is already set is never overwritten.
                if (serialNumber != string.Empty && string.IsNullOrEmpty(thermostat.MAC))
                    thermostat.MAC = serialNumber;
                return thermostat;
            }




            thermostat = new DaikinOneThermostat(this, key, url) { onConsole = onConsole, onException = onException };
            thermostat.SetConsole(onConsole);



            // A new thermostat is kept only if its first poll succeeds; otherwise it is disposed
            // and null tells the caller the endpoint did not answer.
            if (!thermostat.Poll())
            {
                thermostat.Dispose();
                return null;
            }

            if (serialNumber != string.Empty)
                thermostat.MAC = serialNumber;


            bool wasInitialized;
            lock (thisLock)
            {
                // Checked again under the lock because the first poll can take a while and Dispose
                // may have run in the meantime.
                if (_disposeRequested)
                {
                    thermostat.Dispose();
                    return null;
                }
                knownThermostats.Add(thermostat);
                wasInitialized = initialized;
            }

            // The add event is raised outside the lock so that handlers can read Thermostats
            // without blocking discovery.
            if (wasInitialized)
                onThermostatAdd(thermostat);
            return thermostat;
        }

        internal static bool SameEndpoint(string leftUrl, string rightUrl)
        {
            return string.Equals((leftUrl ?? string.Empty).TrimEnd('/'), (rightUrl ?? string.Empty).TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        private static string GetAddress(string url)
        {
            return Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;
        }

        #endregion


        #region " Events "

        internal void onThermostatAdd(DaikinOneThermostat thermostat)
        {
            onConsole?.Invoke($"{nameof(onThermostatAdd)}: {thermostat}");
            onAdd?.Invoke(thermostat);
        }


        internal void onThermostatUpdate(DaikinOneThermostat thermostat)
        {
            onConsole?.Invoke($"{nameof(onThermostatUpdate)}: {thermostat}");
            onUpdate?.Invoke(thermostat);
        }

        #endregion


        #region " Refresh "

        public void Refresh()
        {
            onConsole?.Invoke($"{nameof(Refresh)}");
            polling.PollNow();
        }



        /// <summary>
        /// Called by the poller on every tick. It decides whether to rediscover, polls each
        /// thermostat, and reports the result so the poller can back off.
        /// </summary>
        private void oneResponseTimedOut()
        {
            onConsole?.Invoke($"{nameof(oneResponseTimedOut)}");
            try
            {
                if (_disposeRequested)
                    return;



                var thermostats = Thermostats;


                _searchCounter++;
                // Discovery runs on every cSearchEvery-th tick, when no thermostats are known, or
                // when any of them is unavailable, and the list is read again afterwards.
                if (_searchCounter % cSearchEvery == 0 || thermostats.Count == 0 || thermostats.Any(thermostat => !thermostat.isAvailable))
                {
                    Discover();
                    thermostats = Thermostats;
                }

                var anyAvailable = 0;

                foreach (var device in thermostats)
                {
                    if (CheckStatus(device))
                    {
                        anyAvailable++;
                    }
                }


                isOnline = anyAvailable > 0;


                // Having no thermostats counts as success, so the poller does not back off while
                // there is nothing to poll; back-off happens only when thermostats exist and none
                // of them answered.
                if (anyAvailable > 0 || thermostats.Count == 0)
                {
                    polling.Succeeded();
                }
                else
                {
                    polling.Failed();
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(oneResponseTimedOut)}", ex);
            }
        }

        internal bool CheckStatus(DaikinOneThermostat thermostat)
        {
            onConsole?.Invoke($"{nameof(CheckStatus)}: {thermostat.ID}");

            // The text form before the poll is kept so that an update event is raised only when
            // polling actually changed what the thermostat reports.
            var _old = thermostat.ToString();
            var result = thermostat.Poll();
            if (result)
            {
                thermostat.missedCount = 0;
                thermostat.isAvailable = true;
            }
            else
            {
                thermostat.missedCount++;
                if (thermostat.missedCount >= missedPolls)
                    thermostat.isAvailable = false;
            }


            if (thermostat.ToString() != _old)
                onThermostatUpdate(thermostat);


            return result;
        }
        #endregion

    }
}
