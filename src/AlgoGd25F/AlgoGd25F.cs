namespace AlgoGD25.AlgoGd25F
{
    /// <summary>
    /// Base of the GD25F drivers: the 32C driver with the page count of each security register
    /// region.
    /// </summary>
    public abstract class AlgoGd25F : AlgoGd2532C.AlgoGd2532C
    {
        protected uint NumberOfOtpRegionPages { get; set; }
    }
}
