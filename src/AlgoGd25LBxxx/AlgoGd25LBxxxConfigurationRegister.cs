/*
 * Builds a seven-byte image of the device's non-volatile configuration register from the
 * configurable properties. Depending on the job operation in the shared settings, it then writes
 * and verifies that image, only verifies it, or reads the register from a master device.
 * Verification resets the device, writes the default bytes to the volatile configuration register
 * and checks them, then compares each non-volatile byte with the image under a per-byte mask. Run
 * fills _configSettings before either verify path runs, so VerifyConfigRegister relies on Run
 * having built the image first.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DataIO.Logger;
using System.Threading;

namespace AlgoGD25.AlgoGd25LBxxx
{
    /// <summary>
    /// A serializable operation step that starts enabled. Its Configurable properties are offered
    /// for editing, Validate checks only the dummy cycle value, and Run talks to the device through
    /// the FPGA API passed to the constructor.
    /// </summary>
    [Serializable()]
    public class AlgoGd25LBxxxConfigurationRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each value is the exact byte written at image index 2, register address 0x2 plus one,
        /// that is 0x3. The 0xFF default leaves every bit set, and the other settings clear the low
        /// two bits.
        /// </summary>
        public enum DriverStrengthConfigSettings
        {
            [Description("0xFF: 50 Ohm (Default)")]
            Ohm50Default = 0xFF,

            [Description("0xFE: 35 Ohm")]
            Ohm35 = 0xFE,

            [Description("0xFD: 25 Ohm")]
            Ohm25 = 0xFD,

            [Description("0xFC: 18 Ohm")]
            Ohm18 = 0xFC
        }

        /// <summary>
        /// This byte goes to index 1, which is register address 0x2. The erase step reads address
        /// 0x2 and erases the security registers only when bit 0 is clear. That is the case for
        /// UnlockedDeafault (0xFE) and not for Locked (0xFF).
        /// </summary>
        public enum OtpLockConfigSettings
        {

            [Description("0xFE: Security Register Unlocked (Default)")]
            UnlockedDeafault = 0xFE,

            [Description("0xFF: Security Register Locked")]
            Locked = 0xFF
        }

        /// <summary>
        /// The ODT, DLP and protection settings share index 3 and are ANDed together in Run, so
        /// each enum clears only its own bits. ODT uses bits 4 and 5 (0xEF clears bit 4, 0xDF bit
        /// 5, 0xCF both), DLP uses bit 3 and protection uses bit 2.
        /// </summary>
        public enum OnDieTerminationSettings
        {

            [Description("0xFF: ODT Disabled (Default")]
            DisabledDefault = 0xFF,

            [Description("0xEF: 150 Ohm ODT")]
            Odt150Ohm = 0xEF,

            [Description("0xDF: 100 Ohm ODT")]
            Odt100Ohm = 0xDF,

            [Description("0xCF: 50 Ohm ODT")]
            Odt50Ohm = 0xCF
        }

        public enum DlpConfigSettings
        {

            [Description("0xFF: DLP Disabled (Default)")]
            DisabledDefault = 0xFF,

            [Description("0xF7: DLP Enabled")]
            Enabled = 0xF7
        }

        public enum ProtectionConfigSettings
        {

            [Description("0xFF: BP Protection (Default)")]
            BpProtectionDefault = 0xFF,

            [Description("0xFB: WPS Protection")]
            WpsProtection = 0xFB
        }

       

        /// <summary>
        /// Written alone at index 4. The 4-byte choice (0xFE) differs from the default only in bit
        /// 0.
        /// </summary>
        public enum AddressConfigSettings
        {

            [Description("0xFF: 3-Byte Address (Default)")]
            Address3ByteDefault = 0xFF,

            [Description("0xFE: 4-Byte Address")]
            Address4Byte = 0xFE
        }

        public enum XipConfigSettings
        {

            [Description("0xFF: XIP Disabled (Default)")]
            XipDisabledDefault = 0xFF,

            [Description("0xFE: XIP Enabled")]
            XipEnabled = 0xFE
        }

        /// <summary>
        /// Written alone at index 6. The three wrap sizes are the values 0xFE, 0xFD and 0xFC, which
        /// clear the low two bits in different ways.
        /// </summary>
        public enum WrapConfigSettings
        {

            [Description("0xFF: Wrap Disabled (Default)")]
            WrapDisabledDefault = 0xFF,

            [Description("0xFE: 64-Byte Wrap")]
            Wrap64Byte = 0xFE,

            [Description("0xFD: 32-Byte Wrap")]
            Wrap32Byte = 0xFD,

            [Description("0xFC: 16-Byte Wrap")]
            Wrap16Byte = 0xFC
        }

        #region FIELDS
        /// <summary>
        /// Holds one byte per register byte. Any bit set here is forced to 1 on both sides of the
        /// volatile-register comparison, so it can never cause a mismatch.
        /// </summary>
        private byte[] _otpBits;
        private IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;
        /// <summary>
        /// The image that Run builds. Entry i is written to, and compared against, register address
        /// i + 1.
        /// </summary>
        private byte[] _configSettings;
        #endregion FIELDS

        #region PROPERTIES
        public bool Optional => true;

        public string Name => "Device Register Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled
        { get; set; }

        /// <summary>
        /// This is image byte 0, at address 0x1. It is the only property Validate checks, with an
        /// allowed range of 3 to 30.
        /// </summary>
        [Configurable("Dummy Cycle Configuration", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Combo)]
        public byte DummyCycleConfig
        { get; set; }

        [Configurable("OTP Configuration", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Single)]
        public OtpLockConfigSettings OtpLockConfig
        { get; set; }

        [Configurable("Driver Strength Configuration", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Single)]
        public DriverStrengthConfigSettings DriverStrengthConfig
        { get; set; }

        [Configurable("On Die Termination", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Single)]
        public OnDieTerminationSettings OnDieTermination
        { get; set; }

        [Configurable("DLP Configuration", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Single)]
        public DlpConfigSettings DlpConfig
        { get; set; }

        [Configurable("Protection Configuration", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Single)]
        public ProtectionConfigSettings ProtectionConfig
        { get; set; }

        [Configurable("Beyond 128Mb Address Configuration", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Single)]
        public AddressConfigSettings AddressConfig
        { get; set; }

        [Configurable("XIP Configuration", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Single)]
        public XipConfigSettings XipConfig
        { get; set; }

        [Configurable("Wrap Configuration", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Single)]
        public WrapConfigSettings WrapConfig
        { get; set; }
        #endregion PROPERTIES
        #region CONSTRUCTOR
        /// <summary>
        /// Gd25ConfigRegisterDefault must hold at least one byte, because its byte 0 becomes the
        /// initial dummy cycle value. Every other property starts at its Default enum member.
        /// </summary>
        public AlgoGd25LBxxxConfigurationRegister(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parameter, byte[] otpBits = null)
        {
            _apiV04 = apiV04;
            _parms = parameter;
            Enabled = true;

            DummyCycleConfig = _parms.Gd25ConfigRegisterDefault[0];
            OtpLockConfig = OtpLockConfigSettings.UnlockedDeafault;
            DriverStrengthConfig = DriverStrengthConfigSettings.Ohm50Default;
            OnDieTermination = OnDieTerminationSettings.DisabledDefault;
            DlpConfig = DlpConfigSettings.DisabledDefault;
            ProtectionConfig = ProtectionConfigSettings.BpProtectionDefault;
            AddressConfig = AddressConfigSettings.Address3ByteDefault;
            XipConfig = XipConfigSettings.XipDisabledDefault;
            WrapConfig = WrapConfigSettings.WrapDisabledDefault;

            // With no OTP bits given, a zero array as long as the defaults is used, so no bits are
            // ignored in the volatile check. A supplied array must be at least that long, because
            // the check indexes it once per default byte.
            if (otpBits == null)
            {
                _otpBits = new byte[_parms.Gd25ConfigRegisterDefault.Length];
            }
            else
            {
                _otpBits = otpBits;
            }
        }
        #endregion CONSTRUCTOR

        #region PUBLIC METHODS
        public void Run()
        {
            // The image is fixed at seven bytes, while the loops below run over
            // Gd25ConfigRegisterDefault.Length, so that length must not exceed seven.
            _configSettings = new byte[7];
            _configSettings[0] = DummyCycleConfig;
            _configSettings[1] = (byte)OtpLockConfig;
            _configSettings[2] = (byte)DriverStrengthConfig;
            // Example: Odt100Ohm 0xDF & Enabled 0xF7 gives 0xD7, and & WpsProtection 0xFB gives
            // 0xD3. With all three defaults the result is 0xFF.
            _configSettings[3] = (byte)((byte)OnDieTermination & (byte)DlpConfig & (byte)ProtectionConfig);
            _configSettings[4] = (byte)AddressConfig;
            _configSettings[5] = (byte)XipConfig;
            _configSettings[6] = (byte)WrapConfig;

            // Only these three job operations act. Any other value returns after building the
            // image, without sending a command.
            var writeCommand = _parms.JobOperation;
            switch (writeCommand)
            {
                case JobOperation.ProgrammingAndVerify:
                    Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);
           
                    var nonVolCommandParameters = new SQspiCommandParameters
                    (
                        "Write Non-Volatile Configuration Register",    // commandName
                        0xB1,   // channelCommand
                        (uint)ChannelCommandTypes.Write, // channelCommandType
                        (uint)ChannelPhaseModes.Standard, // channelCommandMode
                        (uint)ChannelPhaseModes.Standard, // channelAddressMode
                        4, // addrBytes
                        0, // addrSizeBits

                        0,           // channelPostAddressBytes
                        5, // channelPreDataModeEncoded          
                        6,                   // channelPostMode                
                        0xFE,      // channelDataModeEncoded
                        0,
                        0xFF                                // channelPostDataModeEncoded
                   );


                    // Register bytes are addressed from 0x1 with one write per byte. With seven
                    // default bytes, _configSettings[0] through [6] go to 0x1 through 0x7.
                    uint nonVolOtpAddress = 0x1;

                    for (int Idx = 0; Idx < _parms.Gd25ConfigRegisterDefault.Length; Idx++)
                    {
                        byte[] internalSendBuffer = new byte[1] { _configSettings[Idx] };

                        // The first failed write throws and ends the loop, so bytes at lower
                        // addresses may already hold new values.
                        spiApiResponse response = _apiV04.WriteCmdFifoData(nonVolCommandParameters, nonVolOtpAddress, internalSendBuffer, true, true);
                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.ExecuteJobError, "Write Non-Volatile Configuration Register Error !!! Response: " + response.ResponseString);
                        }

                        nonVolOtpAddress++;
                    }

                    // The read-back runs straight after programming, so a byte that did not take
                    // is reported in the same job.
                    VerifyConfigRegister();

                    break;

                case JobOperation.Verification:
                    Logger.Info("   DUT{0} - Verify Only - Device Register ", _parms.DutId);
                    VerifyConfigRegister();

                    break;

                // Walks the same addresses 0x1 upward with the non-volatile read command and
                // throws on the first failed read.
                case JobOperation.ReadMaster:
                    Logger.Info("   DUT{0} - Read from Master - Device Register ", _parms.DutId);

                    var readCommandParameters = new SQspiCommandParameters
                    (
                        "Read Non-Volatile Configuration Register", // commandName
                        0xB5,    // channelCommand
                        (uint)ChannelCommandTypes.Write, // channelCommandType
                        (uint)ChannelPhaseModes.Standard, // channelCommandMode
                        (uint)ChannelPhaseModes.Standard, // channelAddressMode
                        4,// addrBytes
                        0,                                // addrSizeBits
                        8                                 // channelPostAddressBytes               
                    );

                    var nonVolOtpAddr = 0x1;

                    for (int Idx = 0; Idx < _parms.Gd25ConfigRegisterDefault.Length; Idx++)
                    {
                        var response = _apiV04.ReadDataFifo(readCommandParameters, (uint)nonVolOtpAddr, 1, 1, out _);

                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.ReadDataFail, "Read Configuration Register Error - Response: "
                                + response.ResponseString);
                        }

                        nonVolOtpAddr++;
                    }

                    break;
            }
        }

        /// <summary>
        /// Resets the device and restores and checks the volatile register. It then reads every
        /// non-volatile byte and compares it with the image Run built, throwing on the first read
        /// failure or mismatch.
        /// </summary>
        private void VerifyConfigRegister()
        {
            var command = new SQspiCommandParameters
                        (
                            "Enable Reset",    // commandName
                            0x66,   // channelCommand
                            (uint)ChannelCommandTypes.Write, // channelCommandType
                            (uint)ChannelPhaseModes.Standard, // channelCommandMode
                            (uint)ChannelPhaseModes.Standard, // channelAddressMode
                            0, // addrBytes
                            0, // addrSizeBits

                            0                                 // channelPostAddressBytes
                       );

      // Enable Reset and Reset go out back to back. In the usual SPI flash reset sequence, the
      // reset opcode only acts when it directly follows Enable Reset, so no command may be placed
      // between them.
      _apiV04.WriteCmdFifoData(command, 0, new byte[0], false, false);

            command = new SQspiCommandParameters
            (
                "Reset",    // commandName
                0x99,   // channelCommand
                (uint)ChannelCommandTypes.Write, // channelCommandType
                (uint)ChannelPhaseModes.Standard, // channelCommandMode
                (uint)ChannelPhaseModes.Standard, // channelAddressMode
                0, // addrBytes
                0, // addrSizeBits

                0                                 // channelPostAddressBytes
            );

            _apiV04.WriteCmdFifoData(command, 0, new byte[0], false, false);

            // Blocks this thread for 25 ms before the next command sequence goes out after the
            // reset.
            Thread.Sleep(25);

            // The volatile register is rewritten and checked before any non-volatile byte is read.
            // Its own failures throw first, so a volatile mismatch is reported ahead of
            // non-volatile ones.
            ResetVolatileConfigRegister();

            var readCommandParameters = new SQspiCommandParameters
                    (
                        "Read Non-Volatile Configuration Register", // commandName
                        0xB5,    // channelCommand
                        (uint)ChannelCommandTypes.Write, // channelCommandType
                        (uint)ChannelPhaseModes.Standard, // channelCommandMode
                        (uint)ChannelPhaseModes.Standard, // channelAddressMode
                        4,// addrBytes
                        0,                                // addrSizeBits
                        8                                 // channelPostAddressBytes               
                    );

            // Restarts at 0x1, so the read-back pairs each address with the same _configSettings
            // entry the write loop used.
            uint nonVolOtpAddr = 0x1;


            for (int Idx = 0; Idx < _parms.Gd25ConfigRegisterDefault.Length; Idx++)
            {
                spiApiResponse response;
                byte[] bufferRecv;

                response = _apiV04.ReadDataFifo(readCommandParameters, nonVolOtpAddr, 1, 1, out bufferRecv);

                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.ReadDataFail, "Read Configuration Register Error - Response: "
                        + response.ResponseString);
                }

                // Only bits set in Gd25ConfigRegisterMask[Idx] are compared. Example: mask 0x0F,
                // read 0xA3 and image 0x53 both give 0x03 and pass. The message prints the
                // unmasked bytes.
                if ((bufferRecv[0] & _parms.Gd25ConfigRegisterMask[Idx]) != (_configSettings[Idx] & _parms.Gd25ConfigRegisterMask[Idx]))
                {
                    throw new ViperException(ErrorCodes.VerifyDataFail,
                        $"Verify non-Volatile Configuration Register Error !!! Address: 0x{nonVolOtpAddr:X1}, Expected: 0x{_configSettings[Idx]:X2}, Actual: 0x{bufferRecv[0]:X2}");
                }

                nonVolOtpAddr++;
            }
        }

        /// <summary>
        /// Enables 4-byte addressing, writes every default byte to the volatile register from
        /// address 0x1 upward, then reads each back and compares it. Any failure or mismatch
        /// throws.
        /// </summary>
        private void ResetVolatileConfigRegister()
        {
            var command = new SQspiCommandParameters
            (
                "Enable 4-Byte Address Mode",    // commandName
                0xB7,   // channelCommand
                (uint)ChannelCommandTypes.Write, // channelCommandType
                (uint)ChannelPhaseModes.Standard, // channelCommandMode
                (uint)ChannelPhaseModes.Standard, // channelAddressMode
                0, // addrBytes
                0, // addrSizeBits

                0,                                // channelPostAddressBytes
                5,                                // channelPreDataModeEncoded
                6,                                // channelPostMode
                252,                              // channelDataModeEncoded
                0,
                0xFF                              // channelPostDataModeEncoded
            );

            // This is sent first, and every register command after it in this method uses four
            // address bytes.
            spiApiResponse response = _apiV04.WriteCmdFifoData(command, 0, new byte[0], true, false);


            command = new SQspiCommandParameters
            (
                "Write Volatile Configuration Register",    // commandName
                0x81,   // channelCommand
                (uint)ChannelCommandTypes.Write, // channelCommandType
                (uint)ChannelPhaseModes.Standard, // channelCommandMode
                (uint)ChannelPhaseModes.Standard, // channelAddressMode
                4, // addrBytes
                0, // addrSizeBits

                0,           // channelPostAddressBytes
                5, // channelPreDataModeEncoded          
                6,    // channelPostMode                
                0xFE,      // channelDataModeEncoded
                0,
                0xFF                                // channelPostDataModeEncoded
           );

            var volOtpAddress = 0x1;


            for (int Idx = 0; Idx < _parms.Gd25ConfigRegisterDefault.Length; Idx++)
            {
                // The volatile register receives the settings' default bytes, not the configured
                // image.
                byte[] internalSendBuffer = new byte[1] { _parms.Gd25ConfigRegisterDefault[Idx] };

                response = _apiV04.WriteCmdFifoData(command, (uint)volOtpAddress, internalSendBuffer, true, true);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.ExecuteJobError, "Write Volatile Configuration Register Error !!! Response: " + response.ResponseString);
                }

                volOtpAddress++;
            }


            command = new SQspiCommandParameters
            (
                "Read Volatile Configuration Register", // commandName
                0x85,    // channelCommand
                (uint)ChannelCommandTypes.Write, // channelCommandType
                (uint)ChannelPhaseModes.Standard, // channelCommandMode
                (uint)ChannelPhaseModes.Standard, // channelAddressMode
                4,// addrBytes
                0,                                // addrSizeBits
                8                                 // channelPostAddressBytes               
            );

            // Reset to 0x1, so the reads cover exactly the addresses just written.
            volOtpAddress = 0x1;

            for (int Idx = 0; Idx < _parms.Gd25ConfigRegisterDefault.Length; Idx++)
            {
                response = _apiV04.ReadDataFifo(command, (uint)volOtpAddress, 1, 1, out byte[] bufferRecv);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.ReadDataFail, "Read Volatile Configuration Register Error - Response: " + response.ResponseString);
                }

                // OR-ing _otpBits into both values removes those bits from the comparison.
                // Example: mask 0xFF, otpBits 0x01, read 0xFE and default 0xFF give actual 0xFF
                // and expected 0xFF, so the byte passes although bit 0 differs.
                var actualResult = (byte)((bufferRecv[0] & _parms.Gd25ConfigRegisterMask[Idx]) | _otpBits[Idx]);
                var expectedResult = (byte)((_parms.Gd25ConfigRegisterDefault[Idx] &
                    _parms.Gd25ConfigRegisterMask[Idx]) | _otpBits[Idx]);

                if (actualResult != expectedResult)
                {
                    throw new ViperException(ErrorCodes.VerifyDataFail,
                        $"Verify Volatile Configuration Register Error !!! Address: 0x{volOtpAddress:X1}, Expected: 0x{expectedResult:X2}, Actual: 0x{actualResult:X2}");
                }

                volOtpAddress++;
            }
        }

        /// <summary>
        /// Returns true when the value is invalid, after adding an error with code 200 to the
        /// collection. It returns false otherwise.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            var isInvalid = false;

            // Dummy Config
            var max = 30;
            var min = 3;

            // For an out-of-range value the message reads "Value must be 03h~1Eh: 3~30 Dummy
            // Cycles", because X2 formats 3 as 03 and 30 as 1E.
            if (DummyCycleConfig < min || DummyCycleConfig > max)
            {
                errors.Add(new DriverValidationError(200, "Invalid Value for Dummy Cycle Configuration - Value must be " +
                    min.ToString("X2") + "h~" + max.ToString("X2") + "h: " + min.ToString() + "~" + max.ToString() + " Dummy Cycles"));

                isInvalid = true;
            }

            return isInvalid;
        }


        /// <summary>
        /// Test, GetData, PutData, Get and Put do no work. They return false or null.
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

        #endregion PUBLIC METHODS
    }
}
