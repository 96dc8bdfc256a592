namespace AlgoGD25.AlgoGD25xQxxE
{
    /// <summary>
    /// Indexes of PreRegionOperations, in the order that Init adds them.
    /// </summary>
    public enum TestOperationsPre
    {
        IdCheckOperationIndex,
        SecurityRegisterProtectCheckOperation,
        ReadUniqueId,
        ClearStatusRegisterOperationIndex,
    }

    /// <summary>
    /// Indexes of PostRegionOperations.
    /// </summary>
    public enum TestOperationsPost
    {
        StatusRegisterOperationIndex,
    }
}
