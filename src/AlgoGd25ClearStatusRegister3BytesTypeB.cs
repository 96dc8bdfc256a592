using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoApi;

using AlgoFoundation;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoGD25
{
    /// <summary>
    /// The Class must be serializable in order to collect performance telemetry.
    /// Check out the example at https://en.wikipedia.org/wiki/Serialization
    /// </summary>
    [Serializable]
    public class AlgoGd25ClearStatusRegister3BytesTypeB : IRun
    {
        private byte _maskOtpBitsRegister2;
        /// <summary>
        /// Reserved for the logging instrumentation
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly IAlgoFpgaV04 _apiV04;

        private readonly AlgoGd25AlgorithmSettings _parms;

        byte _clearValue1;
        byte _clearValue2;
        byte _clearValue3;

        /// <summary>
        /// Determines if the initialization is optional or not
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }
        /// <summary>
        /// Name shows up in the Operation Logs
        /// </summary>
        public string Name
        {
            get { return "Clear Status Registers 1-3"; }
        }

        /// <summary>
        /// Determines whether the algo has modified a component of the device, 
        /// and the device requires a refresh before analysis
        /// </summary>
        public bool ModifiesDevice => true;

        public bool RunSerial => false;


        /// <summary>
        /// Instructs the Job Executor to run or skip specific operations for Debug purposes
        /// </summary>
        public bool Enabled { get; set; }


        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="apiV04"></param>
        /// <param name="parms"></param>
        /// <param name="maskOtpBitsRegister2"></param>
        public AlgoGd25ClearStatusRegister3BytesTypeB(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms, byte maskOtpBitsRegister2 = 0xFF)
        {
            // Unlike Type A, the target values come from Gd25StatusRegisterDefault, which must be
            // set with at least three entries before construction. A null or shorter array throws
            // here, not at Run.
            _apiV04 = apiV04;
            _parms = parms;
            _clearValue1 = _parms.Gd25StatusRegisterDefault[0];
            _clearValue2 = _parms.Gd25StatusRegisterDefault[1];
            _clearValue3 = _parms.Gd25StatusRegisterDefault[2];
            _maskOtpBitsRegister2 = maskOtpBitsRegister2;

            Enabled = true;
        }

        /// <summary>
        /// Do Work
        /// </summary>
        public void Run()
        {
            // Clear Status Register-1 and Status Register-2
            var cmd = new SQspiCommandParameters("Write Status Register 1 & 2", 0x01, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            // Registers 1 and 2 are written together with command 0x01. Register 3 has its own
            // command, 0x11, further down.
            var spiResult = _apiV04.WriteCmdFifoData(cmd, 0, new byte[] { _clearValue1, _clearValue2 }, true, true);

            if (spiResult.Fail)
            {
                throw new ViperException(ErrorCodes.Timeout, string.Format(" Failed to CLEAR write Status Register 1 & 2 - Status: {0:X}  ", spiResult.ResponseValue));
            }

            //Verify Status Register-1
            cmd = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 1, 1, 0, 0, 0); //Each request must have an OP-size associated with it, even if reading.
            spiResult = _apiV04.ReadDataFifo(cmd, 0, 1, 1, out var spiReceiveData);
            if (spiResult.Fail)
            {
                throw new ViperException(ErrorCodes.Timeout, string.Format(" Failed to read Status Register 1 - Status: {0:X}  ", spiResult.ResponseValue));
            }
            if (_clearValue1 != (spiReceiveData[0] & _parms.Gd25StatusRegisterMask[0]))
            {
                throw new ViperException(ErrorCodes.Timeout, string.Format(
                    "Status Register 1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue1,
                    spiReceiveData[0]));
            }


            // Verify Status Register-2
            cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0); //Each request must have an OP-size associated with it, even if reading.
            spiResult = _apiV04.ReadDataFifo(cmd, 0, 1, 1, out spiReceiveData);
            if (spiResult.Fail)
            {
                throw new ViperException(ErrorCodes.Timeout, string.Format(" Failed to read Status Register 2 - Status: {0:X}  ", spiResult.ResponseValue));
            }
            // The cast to byte keeps the comparison 8-bit. The error message reports the unmasked
            // read, so it can differ from the compared value in masked bits.
            var receivedValue = (byte) (spiReceiveData[0] & _maskOtpBitsRegister2 & _parms.Gd25StatusRegisterMask[1]);
            if (_clearValue2 != receivedValue)
            {
                throw new ViperException(ErrorCodes.Timeout, string.Format("Status Register 2 - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ",
                    _clearValue2, spiReceiveData[0]));
            }

            //Clear Status Register-3 bit 2, bit 3 and bit-7
            cmd = new SQspiCommandParameters("Write Status Register 3", 0x11, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            // Register 3 is written only after registers 1 and 2 have both verified, so a failure
            // earlier leaves register 3 unchanged.
            spiResult = _apiV04.WriteCmdFifoData(cmd, 0, new byte[] { _clearValue3 }, true, true);

            if (spiResult.Fail)
            {
                throw new ViperException(ErrorCodes.Timeout, string.Format(" Failed to write Status Register 3 - Status: {0:X}  ", spiResult.ResponseValue));
            }

            // Verify Status Register-3
            cmd = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 1, 1, 0, 0, 0); //Each request must have an OP-size associated with it, even if reading.
            spiResult = _apiV04.ReadDataFifo(cmd, 0, 1, 1, out spiReceiveData);
            if (spiResult.Fail)
            {
                throw new ViperException(ErrorCodes.Timeout, string.Format(" Failed to read Status Register 3 - Status: {0:X}  ", spiResult.ResponseValue));
            }

            if (_clearValue3 != (spiReceiveData[0] & _parms.Gd25StatusRegisterMask[2]))
            {
                throw new ViperException(ErrorCodes.Timeout, string.Format("Status Register 3 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                    _clearValue3, spiReceiveData[0]));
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
