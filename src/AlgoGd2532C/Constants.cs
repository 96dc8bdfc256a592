namespace AlgoGD25.AlgoGd2532C
{
    /// <summary>
    /// Region indexes follow the order in which Init adds the regions: the flash first, then the
    /// security registers.
    /// </summary>
    public enum GigaDeviceMemoryRegionIndex
    {
        Flash,
        SecurityRegion1,
        SecurityRegion2,
        SecurityRegion3,
    }

    /// <summary>
    /// JobBceProcessEnum values: 4 blank check, erase, blank check; 3 erase, blank check; 2 blank
    /// check only; 1 erase only.
    /// </summary>
    public enum BceJobProcess
    {
        BlankCheckErasePrependProgramEnabled = 4,
        BlankCheckErasePrependProgramDisabled = 3,
        BlankCheckOnly = 2,
        EraseOnly = 1,
    }

    public static class Constants
    {
        public enum MemoryRegionIndex
        {
            Flash,
            SecurityRegister1,
            SecurityRegister2,
            SecurityRegister3,
        }

        /// <summary>JobProcessEnum values.</summary>
        public enum JobProcessType
        {
            Program = 0,
            Verify = 1,
        }

        /// <summary>JobBceProcessEnum values, as BceJobProcess.</summary>
        public enum JobBceProcessType
        {
            JobBCE = 4,
            Erase = 3,
            Blankcheck = 2,
            RasteringOnly = 1,
        }
    }
}
