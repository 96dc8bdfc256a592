using AlgoApi;

using AlgoDioBase;

namespace AlgoGD25
{
    /// <summary>
    /// Algo specific settings
    /// </summary>
    public class AlgoGd25AlgorithmSettings : StdSpiAlgorithmSettings
    {
        #region Public properties

        //Contains data from TC#12.4.1 READ STATUS REGISTER 1 (05h)
        public byte[] Gd25StatusRegisterDefault { get; set; }

        public byte[] Gd25StatusRegisterMask { get; set; }

        public byte[] Gd25ConfigRegisterDefault { get; set; }

        public byte[] Gd25ConfigRegisterMask { get; set; }

        public byte[] Gd25SecurityRegisterOffset { get; set; }

        public byte[] Gd25ConfigRegisterBeforeProgramming { get; set; }

        public byte[] Gd25ConfigRegisterAfterProgramming { get; set; }

        public long NumberOfOtpPages { get; set; }

        public int NumberOfSecurityRegisters { get; set; }

        public bool Support4ByteAddressing { get; set; }


        #endregion

        /// <summary>
        /// A back reference to the driver that owns these settings. Operations use it to read
        /// driver-level values such as OtpDataFlags.
        /// </summary>
        public AlgoGd25 Ref;
        //This constructor is for making sure it can be defined first since we declare it during operations
        //Since we haven't completely initialized the GigadeviceAlgo at the time we need to utilize Parameters.
        //We just keep a pointer from it instead.
        public AlgoGd25AlgorithmSettings(AlgoGd25 classRef)
        {
            Ref = classRef;

            // Six-byte buffers are allocated here. The other register arrays stay null until they
            // are assigned, so operations that index them need them set first.
            Gd25ConfigRegisterBeforeProgramming = new byte[6]; 
            Gd25ConfigRegisterAfterProgramming = new byte[6]; 
        }
    }
}
