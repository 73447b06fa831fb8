namespace SOLNOTEC.SDK
{
    /// <summary>
    /// A type an entity registers with the host.
    /// </summary>
    public interface ICPLLCTypeDefinition
    {
        /// <summary>The id the type is registered under.</summary>
        string Name { get; set; }

        /// <summary>Registers the type on the entity.</summary>
        void Create();

        /// <summary>Takes the type off the entity.</summary>
        void Remove();
    }
}
