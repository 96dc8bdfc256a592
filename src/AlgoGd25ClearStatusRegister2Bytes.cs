using System;
using System.Collections.ObjectModel;

using AlgoApi;

using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoGD25
{
    /// <summary>
    /// The Class must be serializable in order to collect performance telemetry.
    ///
    ///
    /// Check out the example at https://en.wikipedia.org/wiki/Serialization
    /// </summary>
    [Serializable]
    public class AlgoGd25ClearStatusRegister2Bytes : IRun
    {
        private byte _maskOtpBitsRegister2;
        /// <summary>
        /// Reserved for the logging instrumentation
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly IAlgoFpgaV04 _apiV04;

        private readonly AlgoGd25AlgorithmSettings _parms;
        private byte _clearValue1;
        private byte _clearValue2;

        /// <summary>
        /// Determines if the initialization is optional or not
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// Name shows up in the Operation Logs
        /// </summary>
        public string Name => "Clear Status Registers 1 & 2";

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
        /// Defaults clear both registers to 0 and compare every bit of register 2. A narrower
        /// maskOtpBitsRegister2 ignores bits that cannot be cleared, such as one-time lock bits.
        /// </summary>
        public AlgoGd25ClearStatusRegister2Bytes(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms, byte clearValue1 = 0, byte clearValue2 = 0, byte maskOtpBitsRegister2 = 0xFF)
        {
            _apiV04 = apiV04;
            _parms = parms;
            Enabled = true; 
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _maskOtpBitsRegister2 = maskOtpBitsRegister2;
        }

        /// <summary>
        /// Do Work
        /// </summary>
        public void Run()
        {
            // Runs only when enabled. It writes both status registers in one command, then reads
            // each back and compares the masked result with what was written.
            Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);

            // Write Command for Status Register-1 and Status Register-2
            SQspiCommandParameters cmd = new SQspiCommandParameters("Write Status Registers", 0x01, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFC, 0, 0xFFFFFFFF);
            // One write-status command (0x01) sends two data bytes, register 1 then register 2, so
            // both are set in a single write cycle.
            var spiResult = _apiV04.WriteCmdFifoData(cmd, 0, new byte[] { _clearValue1, _clearValue2 }, true, true);

            // The ResponseValue in the message is the raw status from the FPGA, not a register
            // value.
            if (spiResult.Fail)
            {
                throw new ViperException(ErrorCodes.Timeout, string.Format(" Failed to clear Status Register 1 & 2 - Status: {0:X}  ", spiResult.ResponseValue));
            }

            // Status Register-1
            cmd = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 1, 1, 0, 0, 0); //Each request must have an OP-size associated with it, even if reading.
            // The read result is not checked, so a failed read shows up as a value mismatch below.
            _apiV04.ReadDataFifo(cmd, 0, 1, 1, out var spiReceiveData);
            // Only the bits in Gd25StatusRegisterMask[0] are compared, so volatile bits such as
            // busy and write-enable do not cause failures. Example: read 0x03 masked with 0x9C
            // gives 0x00, which matches a clear value of 0. The expected value must lie within the
            // mask or the check can never pass.
            if (_clearValue1 != (spiReceiveData[0] & _parms.Gd25StatusRegisterMask[0])) 
            {
                throw new ViperException(ErrorCodes.Timeout, string.Format(
                    "Status Register 1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue1,
                    spiReceiveData[0]));
            }

            // Status Register-2
            cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0); //Each request must have an OP-size associated with it, even if reading.
            _apiV04.ReadDataFifo(cmd, 0, 1, 1, out spiReceiveData);

            // Three masks are applied: the OTP mask from the constructor and element [1] of the
            // settings mask. Gd25StatusRegisterMask must hold at least two entries, or this line
            // throws an index error.
            if (_clearValue2 !=  (spiReceiveData[0] & _maskOtpBitsRegister2 & _parms.Gd25StatusRegisterMask[1]))
            {
                throw new ViperException(ErrorCodes.Timeout, string.Format("Status Register 2 - Bit:[15-8] - Expected:0x{0:X} - Actual:0x{1:X} ",
                    _clearValue2, spiReceiveData[0]));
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
