using System;
using System.Collections.ObjectModel;

using AlgoApi;

using AlgoFoundation;

using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoGD25
{
    /// <summary>
    /// The Class must be serializable in order to collect performance telemetry.
    /// Check out the example at https://en.wikipedia.org/wiki/Serialization
    /// </summary>
    [Serializable]
    public class AlgoGd25CheckSecurityRegisterProtection : IRun
    {
        /// <summary>
        /// Reserved for the logging instrumentation
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The V04 FPGA interface that carries the SPI commands for this operation.
        /// </summary>
        private readonly IAlgoFpgaV04 _apiV04;

        private readonly AlgoGd25AlgorithmSettings _parms;

        /// <summary>
        /// Determines if the initialization is optional or not
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Name shows up in the Operation Logs
        /// </summary>
        public string Name
        {
            get { return "Check Security Register Protection"; }
        }

        /// <summary>
        /// Determines whether the algo has modified a component of the device, 
        /// and the device requires a refresh before analysis
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// Instructs the Job Executor to run or skip specific operations for Debug purposes
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// The operation starts disabled, so the job executor skips it until Enabled is set.
        /// </summary>
        public AlgoGd25CheckSecurityRegisterProtection(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parameter)
        {
            _apiV04 = apiV04;
            _parms = parameter;
            Enabled = false;
        }

        /// <summary>
        /// Do Work
        /// </summary>
        public void Run()
        {

            //Read Status Register 2
            byte OtpDataFlags = (byte)_parms.Ref.OtpDataFlags;
            SQspiCommandParameters queryStatusBitSettings = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);
            // Reads one byte of Status Register 2. Its lock bits are compared against the security
            // registers the job intends to program.
            spiApiResponse spiResult = _apiV04.ReadDataFifo(queryStatusBitSettings, 0, 1, 1, out var statusBits);
            if (spiResult.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDataFail, string.Format(" Failed to read Status Register 2 - Status: {0:X}  ", spiResult.ResponseValue));
            }

            //DqB or Q15 is the Security Register Protection Bit; Allows up to 3 security registers
            
            byte maskBit = 0x08; //0x8 = pow(2, 3)
            // The loop checks masks 0x08, 0x10 and 0x20, one per security register. A register
            // fails only when it is both selected in OtpDataFlags and locked in the status byte.
            // If OtpDataFlags is 0, the check never throws.
            for (int i = 3; i > 0; i--)
            {
                // Log if the status bit reads that the security register is protected
                if (((OtpDataFlags & maskBit) != 0) && ((statusBits[0] & maskBit) != 0))
                {
                    // The job stops because a locked security register cannot be programmed. The
                    // message shows the selection flags and the raw status byte.
                    throw new ViperException(ErrorCodes.OtpLocked, string.Format("One or more programming enabled Security Register is already protected - Programming enabled Security Register: 0x{0:X2} - LB 3-1 (Bit13-11):0x{1:X2} ", OtpDataFlags, statusBits[0] ));
                }
                maskBit <<= 1; //Check the next OTP Register
            }
        }

        /// <summary>
        /// Validate offline if needed
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// This is not a normal state TEST function such as comparing Pass/Fail limits.
        /// A state in this case is when the Algo needs to be in a certain mode before receiving data, adhering to a command, etc.
        /// This function is Test checks to see if the Algo is in the correct state.  If so, go.  If not, error.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        //Remote Setup/Getter functions
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }
        public string Get(string msg)
        {
            return null;
        }
        public string Put(string cmd)
        {
            return null;
        }
    }
}
