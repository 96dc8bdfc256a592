/*
 * Sets, writes and checks the bytes of a device's non-volatile configuration register through an
 * IAlgoFpgaV04 command channel. The constructor fills the user-facing selections with their
 * defaults. Run packs them into a seven-byte array and then, depending on the job operation in the
 * shared settings object, writes and verifies them, only verifies them, or reads them back from a
 * master device. Verification resets the device, rewrites the volatile register with the default
 * bytes, then reads the non-volatile register and compares it under a per-byte mask. Results go to
 * the settings object's after-programming array, with the OTP byte left out.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using ViperExceptions;


namespace AlgoGD25.AlgoGd25B512ME
{
    /// <summary>
    /// One optional operation that modifies the device; the Configurable properties below hold the
    /// selections that Run packs into register bytes.
    /// </summary>
    [Serializable]
    public class AlgoGd25B512MEConfigurationRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Constructors
        /// <summary>
        /// Bits set here are forced to 1 on both sides of the volatile read-back comparison, so
        /// they can never cause a mismatch there; indexed like Gd25ConfigRegisterDefault.
        /// </summary>
        private byte[]? _otpBits = null;
        private IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;
        /// <summary>
        /// Built by Run, where index i is the byte for register address i+1; VerifyConfigRegister
        /// compares against it, so Run must fill it before any verification.
        /// </summary>
        private byte[]? _configSettings;

        #endregion Constructors

        #region public Member Variable(s)
        /// <summary>
        /// Each member's value is the raw register byte for that selection, and its Description
        /// attribute holds the label text.
        /// </summary>
        public enum AddressConfigSettings
        {
            [Description("0xFF: 3-Byte Address (Default)")]
            Address3ByteDefault = 0xFF,
            [Description("0xFE: 4-Byte Address")]
            Address4Byte = 0xFE
        }
        /// <summary>
        /// DLP clears only bit 3 and protection clears only bit 2, so Run can AND both into one
        /// byte, e.g. 0xF7 &amp; 0xFB = 0xF3.
        /// </summary>
        public enum DlpConfigSettings
        {
            [Description("0xFF: DLP Disabled (Default)")]
            DisabledDefault = 0xFF,
            [Description("0xF7: DLP Enabled")]
            Enabled = 0xF7
        }
        /// <summary>
        /// Driver strength only clears bits 0-1 and on-die termination only clears bits 4-5, so Run
        /// ANDs both into the same register byte.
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
        public enum OnDieTerminationSettings
        {
            [Description("0xFF: ODT Disabled (Default")]
            DisabledDefault = 0xFF,
            [Description("0xEF: 300 Ohm ODT")]
            Odt300Ohm = 0xEF,
            [Description("0xDF: 150 Ohm ODT")]
            Odt150Ohm = 0xDF,
            [Description("0xCF: 100 Ohm ODT")]
            Odt100Ohm = 0xCF
        }
        /// <summary>
        /// Unlike the other settings, the default here is 0xFE and 0xFF means locked.
        /// </summary>
        public enum OtpLockConfigSettings
        {
            [Description("0xFE: Security Register Unlocked (Default)")]
            UnlockedDeafault = 0xFE,
            [Description("0xFF: Security Register Locked")]
            Locked = 0xFF
        }
        public enum ProtectionConfigSettings
        {
            [Description("0xFF: BP Protection (Default)")]
            BpProtectionDefault = 0xFF,
            [Description("0xFB: WPS Protection")]
            WpsProtection = 0xFB
        }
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
        public enum XipConfigSettings
        {
            [Description("0xFF: XIP Disabled (Default)")]
            XipDisabledDefault = 0xFF,
            [Description("0xFE: XIP Enabled")]
            XipEnabled = 0xFE
        }

        public bool Optional { get { return true; } }
        public string Name { get { return "Device Register Setup"; } }

        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }
        public bool RunSerial
        {
            get { return false; }
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// Raw byte written at address 1; Validate accepts only 0x03 to 0x1E, and the constructor
        /// takes the default from Gd25ConfigRegisterDefault[0].
        /// </summary>
        [Configurable("Dummy Cycle Configuration",
                    ConfigurationAccess.User, 
                    "See Notes for more info... ",
                    ConfigurationPresentation.TextBox)]
        public byte DummyCycleConfig { get; set; }

        /// <summary>
        /// Needs ServiceWrench access, unlike the other settings; it is written at address 2, but
        /// every read loop here skips that address.
        /// </summary>
        [Configurable("OTP Configuration",
                    ConfigurationAccess.ServiceWrench,
                    "See Notes for more info... ",
                    ConfigurationPresentation.RadioVertical)]
        public OtpLockConfigSettings OtpLockConfig { get; set; }

        [Configurable("Driver Strength Configuration",
                    ConfigurationAccess.User,
                    "See Notes for more info... ",
                    ConfigurationPresentation.RadioVertical)]
        public DriverStrengthConfigSettings DriverStrengthConfig { get; set; }

        [Configurable("On Die Termination",
                    ConfigurationAccess.User,
                    "See Notes for more info... ",
                    ConfigurationPresentation.RadioVertical)]
        public OnDieTerminationSettings OnDieTermination { get; set; }

        [Configurable("DLP Configuration",
                    ConfigurationAccess.User,
                    "See Notes for more info... ",
                    ConfigurationPresentation.RadioVertical)]
        public DlpConfigSettings DlpConfig { get; set; }

        [Configurable("Protection Configuration",
                    ConfigurationAccess.User,
                    "See Notes for more info... ",
                    ConfigurationPresentation.RadioVertical)]
        public ProtectionConfigSettings ProtectionConfig { get; set; }

        [Configurable("Beyond 128Mb Address Configuration",
                    ConfigurationAccess.User,
                    "See Notes for more info... ",
                    ConfigurationPresentation.RadioVertical)]
        public AddressConfigSettings AddressConfig { get; set; }

        [Configurable("XIP Configuration",
                    ConfigurationAccess.User,
                    "See Notes for more info... ",
                    ConfigurationPresentation.RadioVertical)]
        public XipConfigSettings XipConfig { get; set; }

        [Configurable("Wrap Configuration",
                    ConfigurationAccess.User,
                    "See Notes for more info... ",
                    ConfigurationPresentation.RadioVertical)]
        public WrapConfigSettings WrapConfig { get; set; }

        #endregion public Member Variable(s)

        /// <summary>
        /// Every enum selection starts at its default value, and the dummy-cycle byte comes from
        /// the settings object, so an unconfigured run writes default-valued bytes.
        /// </summary>
        public AlgoGd25B512MEConfigurationRegister(IAlgoFpgaV04 apiV04,
                                                   AlgoGd25AlgorithmSettings parameter, 
                                                   byte[]? otpBits = null)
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

            // A null otpBits becomes an all-clear array of the default length, so no bits are
            // excluded from the volatile comparison.
            if (otpBits == null) { _otpBits = new byte[_parms.Gd25ConfigRegisterDefault.Length]; }
            else { _otpBits = otpBits; }
        }

        public void Run()
        {
            // Layout: 0 dummy cycles, 1 OTP, 2 ODT and driver strength, 3 DLP and protection, 4
            // address mode, 5 XIP, 6 wrap.
            _configSettings = new byte[7];
            _configSettings[0] = DummyCycleConfig;
            _configSettings[1] = (byte)OtpLockConfig;
            // Example: 150 Ohm ODT (0xDF) with 25 Ohm drive (0xFD) gives 0xDF & 0xFD = 0xDD.
            _configSettings[2] = (byte)((byte)OnDieTermination & (byte)DriverStrengthConfig);
            _configSettings[3] = (byte)((byte)DlpConfig & (byte)ProtectionConfig);
            _configSettings[4] = (byte)AddressConfig;
            _configSettings[5] = (byte)XipConfig;
            _configSettings[6] = (byte)WrapConfig;

            // Job operations not listed here make Run do nothing beyond building _configSettings.
            switch (_parms.JobOperation)
            {
                // [Operation]         GD25B512 write NVCR commands
                case JobOperation.ProgrammingAndVerify:
                    Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);
                    SQspiCommandParameters writeNvRegCommand = new SQspiCommandParameters("Write Non-Volatile Configuration Register",
                                                177, 1, 1, 1, 4, 0, 0, 5, 6, 254, 0, 255);
                    uint writeNvRegAddress = 1;
                    // Writes one byte per address starting at 1, including the OTP byte; the count
                    // comes from the length of the default array, which indexes the seven-byte
                    // _configSettings.
                    for(int i = 0; i < _parms.Gd25ConfigRegisterDefault.Length; i++)
                    {
                        byte[] value = { _configSettings[i] };

                        spiApiResponse response = _apiV04.WriteCmdFifoData(writeNvRegCommand, writeNvRegAddress, value, true, true);

                        // The first failed write throws, so the bytes at later addresses are left
                        // as they were.
                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.WriteFailure,
                                "Write Non-Volatile Configuration Register Error !!! Response: " + response.ResponseString);
                        }

                        writeNvRegAddress++;
                    }
                    // Checks what was just written, and fills the after-programming array only if
                    // every masked byte matches.
                    VerifyConfigRegister();
                    break;
                case JobOperation.VerifyOnly:
                    Logger.Info("   DUT{0} - Verify Only - Device Register ", _parms.DutId);
                    VerifyConfigRegister();
                    break;
                case JobOperation.ReadFromMaster:
                    Logger.Info("   DUT{0} - Read from Master - Device Register ", _parms.DutId);
                    SQspiCommandParameters readNvRegCommand = new SQspiCommandParameters("Read Non-Volatile Configuration Register",
                                                             0xB5, 1, 1, 1, 4, 0, 8);
                    uint readNvRegAddress = 1;
                    for (int i = 0; i < _parms.Gd25ConfigRegisterDefault.Length; i++)
                    {
                        // skip OTP register
                        if (i == 1)
                        {
                            // Jumping from index 1 to 2 also moves the address to 3, so for a
                            // seven-byte register the reads cover addresses 1 and 3 to 7.
                            i++;
                            readNvRegAddress++;
                        }

                        spiApiResponse apiResponse = _apiV04.ReadDataFifo(readNvRegCommand, readNvRegAddress, 1, 1, out byte[] readValue);
                        if (apiResponse.Fail)
                        {
                            throw new ViperException(ErrorCodes.ReadFailure,
                                "Read Configuration Register Error - Response: " + apiResponse.ResponseString);
                        }

                        // The bytes read here are logged and take the place of the selections.
                        Logger.Info($"Non-Volatile Configuration Register at 0x{readNvRegAddress:X8}: 0x{readValue[0]:X2}");
                        _configSettings[i] = readValue[0];

                        readNvRegAddress++;
                    }
                    // The six stored bytes are the master's bytes with the OTP byte left out, in
                    // the same order VerifyConfigRegister stores them.
                    _parms.Gd25ConfigRegisterAfterProgramming[0] = _configSettings[0];
                    // Index 1 of _configSettings still holds the OTP selection made in Run, which
                    // is why it is not copied.
                    _parms.Gd25ConfigRegisterAfterProgramming[1] = _configSettings[2];
                    _parms.Gd25ConfigRegisterAfterProgramming[2] = _configSettings[3];
                    _parms.Gd25ConfigRegisterAfterProgramming[3] = _configSettings[4];
                    _parms.Gd25ConfigRegisterAfterProgramming[4] = _configSettings[5];
                    _parms.Gd25ConfigRegisterAfterProgramming[5] = _configSettings[6];
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Resets the device, restores the volatile register, then reads back each non-OTP
        /// non-volatile byte and throws on the first masked mismatch.
        /// </summary>
        private void VerifyConfigRegister()
        {
            SQspiCommandParameters command = new SQspiCommandParameters("Enable Reset",
                            0x66, 1, 1, 1, 0, 0, 0);
            // The Enable Reset command is sent first so that the following Reset command takes
            // effect; neither response is checked.
            _apiV04.WriteCmdFifoData(command, 0, new byte[0], false, false);

            command = new SQspiCommandParameters("Reset",
                                0x99, 1, 1, 1, 0, 0, 0);
            _apiV04.WriteCmdFifoData(command, 0, new byte[0], false, false);

            // Gives the device 25 ms after the reset sequence before the next command is sent.
            Thread.Sleep(25);

            ResetVolatileConfigRegister();

            SQspiCommandParameters readNvRegCommand = new SQspiCommandParameters("Read Non-Volatile Configuration Register",
                                                181, 1, 1, 1, 4, 0, 8);
            uint readNvRegAddress = 1;

            int cnt = 0;
            // cnt packs the results. With seven bytes, indices 0, 2, 3, 4, 5 and 6 go to
            // after-programming slots 0 to 5.
            for (int i = 0; i < _parms.Gd25ConfigRegisterDefault.Length; i++)
            {
                // skip OTP register
                if (i == 1)
                {
                    i++;
                    readNvRegAddress++;
                }

                spiApiResponse apiResponse = _apiV04.ReadDataFifo(readNvRegCommand, readNvRegAddress, 1, 1, out byte[] readValue);
                if (apiResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.ReadFailure,
                        "Read Configuration Register Error - Response: " + apiResponse.ResponseString);
                }

                // Only bits set in the mask are compared. Example: with mask 0x0F, expected 0xFE
                // and read 0xAE both become 0x0E, so the byte passes.
                byte expected = (byte)(_configSettings![i] & _parms.Gd25ConfigRegisterMask[i]);
                byte actual = (byte)(readValue[0] & _parms.Gd25ConfigRegisterMask[i]);
                if (actual != expected)
                {
                    throw new ViperException(ErrorCodes.VerifyFailure,
                        $"Verify non-Volatile Configuration Register Error !!! Address: 0x{readNvRegAddress:X1}, Expected: 0x{_configSettings[i]:X2}, Actual: 0x{readValue[0]:X2}");
                }
                // Stores the selected byte, not the raw value read, once the masked values agree.
                _parms.Gd25ConfigRegisterAfterProgramming[cnt] = _configSettings[i];
                cnt++;
                readNvRegAddress++;
            }
        }

        /// <summary>
        /// Enters the mode named Enable 4-Byte Address Mode, writes each default byte to the
        /// volatile register at addresses 1 upward, then reads every address back and compares it
        /// under the mask. Its response is not checked.
        /// </summary>
        private void ResetVolatileConfigRegister()
        {
            SQspiCommandParameters command = new SQspiCommandParameters("Enable 4-Byte Address Mode",
                                            0xB7, 1, 1, 1, 0, 0, 0, 5, 6, 252, 0, 255);
            spiApiResponse response = _apiV04.WriteCmdFifoData(command, 0, new byte[0], true, false);

            command = new SQspiCommandParameters("Write Volatile Configuration Register",
                                                0x81, 1, 1, 1, 4, 0, 0, 5, 6, 254, 0, 255);
            uint wrVolRegAddress = 1;
            for (int i = 0; i < _parms.Gd25ConfigRegisterDefault.Length; i++)
            {
                byte[] value = { _parms.Gd25ConfigRegisterDefault[i] };
                response = _apiV04.WriteCmdFifoData(command, wrVolRegAddress, value, true, true);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.WriteFailure,
                        "Write Volatile Configuration Register Error !!! Response: " + response.ResponseString);
                }
                wrVolRegAddress++;
            }

            command = new SQspiCommandParameters("Read Volatile Configuration Register",
                                                0x85, 1, 1, 1, 4, 0, 8);
            wrVolRegAddress = 1;
            for (int i = 0; i < _parms.Gd25ConfigRegisterDefault.Length; i++)
            {
                response = _apiV04.ReadDataFifo(command, wrVolRegAddress, 1, 1, out byte[] readValue);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.ReadFailure,
                        "Read Volatile Configuration Register Error - Response: " + response.ResponseString);
                }
                // ORing _otpBits sets the same bits on both sides. Example: with _otpBits[i] =
                // 0x01, bit 0 always reads as 1, so a difference there passes.
                byte expected = (byte)((_parms.Gd25ConfigRegisterDefault[i] & _parms.Gd25ConfigRegisterMask[i]) |
                                        _otpBits![i]);
                byte actual = (byte)((readValue[0] & _parms.Gd25ConfigRegisterMask[i]) |
                                        _otpBits[i]);
                if (actual != expected)
                {
                    throw new ViperException(ErrorCodes.VerifyFailure,
                        $"Verify Volatile Configuration Register Error !!! Address: 0x{wrVolRegAddress:X1}, Expected: 0x{expected:X2}, Actual: 0x{actual:X2}");
                }
                wrVolRegAddress++;
            }
        }

        /// <summary>
        /// Returns true when it has added an error, i.e. when the dummy-cycle byte is outside 0x03
        /// to 0x1E.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool validationFailed = false;

            if (DummyCycleConfig < 0x03 || DummyCycleConfig > 0x1E)
            {
                errors.Add(new DriverValidationError(200, "Invalid Value for Dummy Cycle Configuration - Value must be 03h~1Eh: 3~30 Dummy Cycles"));
                validationFailed = true;
            }

            return validationFailed;
        }

        /// <summary>
        /// The test and data-exchange members have no behaviour here: Test reports false and the
        /// rest return null.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }

        public byte[]? GetData(byte[] dat) { return null; }
        public byte[]? PutData(byte[] dat) { return null; }
        public string? Get(string msg) { return null; }
        public string? Put(string cmd) { return null; }
    }
}
