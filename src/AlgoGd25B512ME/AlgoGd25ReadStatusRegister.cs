/*
 * Reads each status register of the part, one byte per register, through the API's FIFO read. Run
 * stores each byte in place in the shared settings object, where later steps read it.
 */
using System;
using System.Collections.ObjectModel;

using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoGD25.AlgoGd25B512ME
{
    /// <summary>
    /// Reads status registers 1 to StatusRegisterCount into StatusRegisterBeforeProgramming, before
    /// anything is written, for CollectDeviceInfo.
    /// </summary>
    [Serializable]
    public class AlgoGd25ReadStatusRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read opcodes by register, where index 0 is register 1, so a StatusRegisterCount above 3
        /// runs past this table.
        /// </summary>
        private static readonly byte[] ReadCommands = { 0x05, 0x35, 0x15 };

        private readonly IAlgoFpgaV04 _api;
        private readonly AlgoGd25AlgorithmSettings _parms;

        public string Name => "Verify Status Register";

        public AlgoGd25ReadStatusRegister(IAlgoFpgaV04 api, AlgoGd25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }

        public void Run()
        {
            for (int i = 0; i < _parms.StatusRegisterCount; i++)
            {
                SQspiCommandParameters command = new SQspiCommandParameters($"Read Status Register {i + 1}", ReadCommands[i], 1, 1, 1, 0, 0, 0);
                spiApiResponse response = _api.ReadDataFifo(command, 0, 1, 1, out byte[] readValue);
                // A failed read stops the loop; registers read before it keep their new values,
                // and later ones keep their old values.
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.ReadFailure, $"Read Status Register {i + 1} Error - Response: " + response.ResponseString);
                }
                _parms.StatusRegisterBeforeProgramming[i] = readValue[0];
            }
        }

        /// <summary>
        /// False means this step reports no validation error.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) { return false; }
    }
}
