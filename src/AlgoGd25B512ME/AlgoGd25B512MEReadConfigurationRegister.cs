/*
 * Reads the device's non-volatile configuration register one byte at a time and records the bytes
 * in the shared settings object's before-programming array. Its read loop follows the one in the
 * configuration-register operation: it starts at address 1, skips the OTP byte at address 2, and
 * packs the remaining bytes next to each other. Only read commands are sent, and Validate and Test
 * always return false.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;


namespace AlgoGD25.AlgoGd25B512ME
{
    [Serializable]
    public class AlgoGd25B512MEReadConfigurationRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Constructors
        private IAlgoFpgaV04 _api;
        private AlgoGd25AlgorithmSettings _parms;

        #endregion Constructors

        #region public Member Variable(s)

        public bool Optional { get { return true; } }
        public string Name { get { return "Read Configuration Register"; } }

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

        #endregion public Member Variable(s)

        public AlgoGd25B512MEReadConfigurationRegister(IAlgoFpgaV04 api, AlgoGd25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            SQspiCommandParameters readNvRegCommand = new SQspiCommandParameters("Read Non-Volatile Configuration Register",
                                                                             0xB5, 1, 1, 1, 4, 0, 8);
            uint readNvRegAddress = 1;
            int cnt = 0;
            // For a seven-byte default array, this reads addresses 1 and 3 to 7, which is six
            // bytes.
            for (int i = 0; i < _parms.Gd25ConfigRegisterDefault.Length; i++)
            {
                // skip OTP register
                if (i == 1)
                {
                    // Moving i and the address together keeps index i matched to address i+1 after
                    // the OTP byte is skipped.
                    i++;
                    readNvRegAddress++;
                }

                spiApiResponse apiResponse = _api.ReadDataFifo(readNvRegCommand, readNvRegAddress, 1, 1, out byte[] readValue);
                if (apiResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.ReadFailure,
                        "Read Configuration Register Error - Response: " + apiResponse.ResponseString);
                }
                // cnt counts only the bytes actually read, so slot 1 holds the byte at address 3,
                // not the OTP byte.
                _parms.Gd25ConfigRegisterBeforeProgramming[cnt] = readValue[0];
                cnt++;
                readNvRegAddress++;
            }
        }
        public bool Validate(Collection<DriverValidationError> errors) { return false; }
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }

        public byte[]? GetData(byte[] dat) { return null; }
        public byte[]? PutData(byte[] dat) { return null; }
        public string? Get(string msg) { return null; }
        public string? Put(string cmd) { return null; }
    }
}
