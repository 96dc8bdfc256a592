/*
 * Reads a 16-byte identifier from the device and stores a copy in the settings object's UniqueId.
 * Run sends one read command that asks for sixteen one-byte buffers and logs the bytes returned.
 * It then checks that exactly 16 arrived and copies them into a new array. A failed read or a
 * wrong length throws READ_UNIQUE_ID_FAILED, which leaves UniqueId as it was.
 */
using System;
using System.Collections.ObjectModel;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

using AlgoApi;
using AlgoFoundation;
using AlgoDioBase;

using ViperExceptions;

namespace AlgoGD25.AlgoGd25B
{
    [Serializable]
    public class AlgoGd25BReadUniqueId : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // ReSharper disable InconsistentNaming
        private IAlgoFpgaV04 _apiV04;
        /// <summary>
        /// Receives the identifier, since Run writes the UniqueId property of this object.
        /// </summary>
        private StdSpiAlgorithmSettings _parms;
        // ReSharper restore InconsistentNaming

        public bool Optional { get { return true; } }

        public string Name { get { return "Read Unique ID"; } }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        // ReSharper disable once InconsistentNaming
        public AlgoGd25BReadUniqueId(IAlgoFpgaV04 apiV04, StdSpiAlgorithmSettings parms)
        {
            // Stores the arguments without checking them; Enabled starts as true.
            _apiV04 = apiV04;
            _parms = parms;
            Enabled = true;
        }


        public void Run()
        {
            SQspiCommandParameters cc = new SQspiCommandParameters("Read Unique Id",
                                                              0x4B,
                                                              1, 1, 1, 0x04, 0x00, 0x08);

            // One-byte length and a count of 16 together ask for the 16 bytes that the length
            // check below requires.
            if (_apiV04.ReadDataFifo(
                cc,           // SSpiCommandParameters serial command structure
                0,           // Tag / Mem Field
                1,           // buffer Length Bytes
                16,          // Buffer Count
                out byte[] buffer).Fail)
            {
                throw new ViperException(ErrorCodes.READ_UNIQUE_ID_FAILED,"Read Unique ID Error !!! ");
            }

            // Logging happens before the length check, so a buffer of the wrong size still appears
            // in the log.
            Logger.Info(_apiV04.CreateStringFromBuffer("Unique ID from device: ", buffer));

            // Exactly 16 bytes are required. Both shorter and longer buffers are rejected before
            // UniqueId is touched.
            if (buffer.Length != 16)
            {
                throw new ViperException(ErrorCodes.READ_UNIQUE_ID_FAILED, $"Read Unique ID Error - unexpected ID length from device - {buffer.Length} !!! ");
            }
            // A new array replaces the previous reference, so any earlier copy held elsewhere
            // keeps its old bytes.
            _parms.UniqueId = new byte[16];

            Array.Copy(buffer, 0, _parms.UniqueId, 0, 16);
        }

        // ReSharper disable once UnusedParameter.Global
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns false and leaves the errors collection as it is.
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        // ReSharper disable UnusedParameter.Global
        public byte[] GetData(byte[] dat)
        {
            // Returns null whatever is passed in, as do PutData, Get and Put below.
            return null;
        }

        // ReSharper disable UnusedParameter.Global
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        // ReSharper disable UnusedParameter.Global
        public string Get(string msg)
        {
            return null;
        }

        // ReSharper disable UnusedParameter.Global
        public string Put(string cmd)
        {
            return null;
        }
    }
}
