/*
 * Holds one status register byte and, depending on the job operation in the shared settings,
 * writes and checks it, only checks it, or reads it from a master. Programming writes StatusReg
 * and then verifies it. Verification compares StatusReg with the device byte under
 * StatusRegisterMask. ReadMaster copies the device byte into StatusReg. Validate requires
 * StatusReg to use only masked bits and to keep every bit of the construction-time value set.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using DataIO.Logger;
using System.Linq;

namespace AlgoGD25.AlgoGd25LBxxx
{
    /// <summary>
    /// Works through the generic IAlgoApi, using WriteRegister and ReadSpecialData rather than the
    /// FIFO calls.
    /// </summary>
    public class AlgoGd25LBxxxStatusRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The value given at construction. Validate treats its bits as already programmed and
        /// requires them to stay set.
        /// </summary>
        private byte _defaultValue;

        private IAlgoApi _api;
        private StdSpiAlgorithmSettings _parms;

        public bool Optional => true;

        public string Name => "Device Register Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled
        { get; set; }

        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Combo)]
        public byte StatusReg
        { get; set; }

        /// <summary>
        /// With the default initValue of 0, StatusReg starts at 0 and Validate requires no bits.
        /// </summary>
        public AlgoGd25LBxxxStatusRegister(IAlgoApi api, StdSpiAlgorithmSettings parameter, byte initValue = 0)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;

            StatusReg = initValue;
            _defaultValue = initValue;
        }

        public void Run()
        {
            var writeOperation = _parms.JobOperation;
            switch (writeOperation)
            {
                case JobOperation.ProgrammingAndVerify:
                    var command = new SQspiCommandParameters
                    (
                        "Write Status Register",    // commandName
                        0x01,   // channelCommand
                        (uint)ChannelCommandTypes.Write, // channelCommandType
                        (uint)ChannelPhaseModes.Standard, // channelCommandMode
                        (uint)ChannelPhaseModes.Standard, // channelAddressMode
                        1, // addrBytes
                        0, // addrSizeBits

                        0,                                // channelPostAddressBytes
                        5,                                // channelPreDataModeEncoded
                        6,                                // channelPostMode
                        0xFFFFFFFE,                       // channelDataModeEncoded
                        0,
                        0xFFFFFFFF                                // channelPostDataModeEncoded
                    );

                    // Writes StatusReg as one byte. A failure throws with the response value in
                    // eight hex digits before any verify runs.
                    var response = _api.WriteRegister(command, StatusReg, 1);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.ExecuteJobError, $" Failed to write Status Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                    }
                    VerifyStatusRegister();
                    break;

                case JobOperation.Verification:
                    VerifyStatusRegister();
                    break;

                case JobOperation.ReadMaster:
                    var readResult = _api.ReadSpecialData((byte)SpecialData.StatusRegister, 1, 10, 0);
                    if (readResult.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDataFail, $" Failed to read Status Register - Status:0x{readResult.ResponseValue:X8} - {readResult.ResponseString}  ");
                    }

                    Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", readResult.ResponseData));
                    // Stores the first byte as read, without applying StatusRegisterMask.
                    StatusReg = readResult.ResponseData[0];
                    break;
            }
        }

        private void VerifyStatusRegister()
        {
            var result = _api.ReadSpecialData((byte)SpecialData.StatusRegister, 1, 10, 0);

            // Example: with mask 0x7C, StatusReg 0x1C and device byte 0x9E, 0x9E & 0x7C = 0x1C, so
            // the check passes. A StatusReg with bits outside the mask can never match.
            if(StatusReg != ((byte)result.ResponseData[0] & _parms.StatusRegisterMask))
            {
                throw new ViperException(ErrorCodes.VerifyDataFail, 
                    $"Status Register - Bit:[7-0] - Expected:0x{StatusReg:X} - Actual:0x{result.ResponseData[0]:X} ");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            var isInvalid = false;

            // Catches bits outside the mask. Example: with mask 0x7C and StatusReg 0x80, the OR
            // gives 0xFC, which differs from 0x7C, so an error is added.
            if (((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask))
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                isInvalid = true;
            }

            // Example: with _defaultValue 0x04 and StatusReg 0x18, the AND gives 0x00 instead of
            // 0x04, so an error is added. Both checks always run, so one call can add two errors.
            // The method returns true if either fails.
            if ((StatusReg & _defaultValue) != _defaultValue)
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Already programmed bits:0x{_defaultValue:X2} "));
                isInvalid = true;
            }
            
            return isInvalid;
        }


        /// <summary>
        /// Test, GetData, PutData, Get and Put do no work and return false or null.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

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
