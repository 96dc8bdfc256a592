/*
 * Erases the user area in batches of 64K blocks, then erases each security register whose bit in
 * status register 2 is clear. Whether 3-byte or 4-byte address commands are used depends on
 * NumUserPages being above 0x10000. NumUserPages also picks the security-register layout. At
 * 0x2000 there are two registers, at 0 and 4096. At 0x40000 there is one, at 0. Any other value
 * gives three, at 4096, 8192 and 12288. Every erase is followed by EndVerifyData(20000). A failure
 * throws COMMAND_FAILED with the address and stops the operation.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

using AlgoApi;
using AlgoFoundation;
using AlgoDioBase;
using ViperExceptions;

namespace AlgoGD25.AlgoGd25B
{
    [Serializable]
    public class AlgoGd25BErase : IRun, IOperation
    {
        /// <summary>
        /// One logger shared by all instances; Run does not write to it.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // ReSharper disable once InconsistentNaming
        private uint _numberOfOtpPages;

        // ReSharper disable once InconsistentNaming
        private IAlgoFpgaV04 _apiV04;
        /// <summary>
        /// Supplies NumUserPages, which sets the address width, the user-area length and the
        /// security-register layout, and OtpPageSize for the security erase size.
        /// </summary>
        private AlgoGd25AlgorithmSettings _parms;
    

        /// <summary>
        /// Unlike the other operations here, erase reports itself as not optional.
        /// </summary>
        public bool Optional { get { return false; } }

        public bool Enabled { get; set; }

        public string Name { get { return $"Gd25B Erase operation"; } }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        /// <summary>
        /// numberOfOtpPages defaults to 1, so each security erase covers one OTP page unless the
        /// caller asks for more.
        /// </summary>
        public AlgoGd25BErase(IAlgoFpgaV04 api, AlgoGd25AlgorithmSettings parms, uint numberOfOtpPages=1U)
        {
            _apiV04 = api;
            _parms = parms;
            Enabled = true;
            _numberOfOtpPages = numberOfOtpPages;
        }

        // ReSharper disable once UnusedParameter.Global
        public void Run()
        {

            //
            // Erase the User area - 16 blocks of 64K per erase call
            //

            uint eraseSectorSize = 16;
            // The default command uses 3 address bytes. It is replaced below for larger devices.
            SQspiCommandParameters cc = new SQspiCommandParameters("Block Erase Command - 64K",
                0xD8,
                1, 1, 1, 3, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);

            // The check is strictly greater, so a device with exactly 0x10000 pages keeps the
            // 3-byte command.
            if (_parms.NumUserPages > 0x10000)
            {
                cc = new SQspiCommandParameters("4 Byte Block Erase Command - 64K",
                0xDC,
                1, 1, 1, 4, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
            }

            // The bound NumUserPages/256 uses integer division and i steps by 16. For example,
            // 0x2000 pages gives a bound of 32, so i is 0 and then 16, with start addresses 0 and
            // 0x100000. Fewer than 256 pages means no user erase at all.
            for (uint i = 0; i < ((_parms.NumUserPages)/256); i += eraseSectorSize)
            {
                // ReSharper disable once BuiltInTypeReferenceStyle
                UInt32 blockErase1Addr = i * 0x10000U;

                // The return value is not used. The result is taken from the EndVerifyData call
                // that follows.
                _apiV04.EraseDevice(
                    cc,
                    eraseSectorSize,
                    0x10000,
                    blockErase1Addr,
                    0x10000);

                // Each batch is checked before the next one starts, so the first failure leaves
                // the higher addresses unerased.
                spiApiResponse response = _apiV04.EndVerifyData(20000);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.COMMAND_FAILED, $" {response.ResponseString} at address 0x{blockErase1Addr:X} ");
                }
            }

            //
            // Erase Security Register
            //

            SQspiCommandParameters ccSec = new SQspiCommandParameters("Erase Security Register",
                0x44,
                1, 1, 1, 3, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);

            // Same opcode as above, switched to 4 address bytes under the same page-count
            // threshold as the block erase.
            if (_parms.NumUserPages > 0x10000)
            {
                ccSec = new SQspiCommandParameters("Erase Security Register",
                0x44,
                1, 1, 1, 4, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
            }

            // Status register 2 is read once before any erase. A set bit means that security
            // register is skipped, since the code never erases one whose bit is set.
            SQspiCommandParameters ccSR = new SQspiCommandParameters("Read Status Register 2",
                            0x35, 1, 1,
                            1, 0, 0, 0);

            // This single snapshot drives every decision below, so the bits are not re-read after
            // each security erase.
            spiApiResponse readResponse = _apiV04.ReadDataFifo(
                ccSR,           // SSpiCommandParameters serial command structure
                0,              // Tag / Mem Field
                1,           // buffer Length Bytes
                1,              // Buffer Count
                out byte[] readBuffer);
            // A failed read stops the operation before any security register is erased.
            if (readResponse.Fail)
            {
                throw new ViperException(ErrorCodes.COMMAND_FAILED, $" {readResponse.ResponseString} reading Status Register 2 ");
            }

            // 0x08 is the bit tested in the 0x40000 branch and the starting bit in the final else
            // loop.
            byte regSetMask = 0x08;

            // In this branch the mask starts at 0x04 and is shifted to 0x08. Address 0 is
            // therefore tested against 0x04 and address 4096 against 0x08.
            if (_parms.NumUserPages == 0x2000)
            {
                regSetMask = 0x04;
                for (uint secAddr = 0; secAddr < 2*4096; secAddr = secAddr + 4096)
                {
                    if ((readBuffer[0] & regSetMask) == 0)
                    {
                        // The erase length is _numberOfOtpPages times OtpPageSize. For example,
                        // with the default of 1 page it equals OtpPageSize.
                        _apiV04.EraseDevice(
                            ccSec,
                            1,
                            (uint)(_numberOfOtpPages * _parms.OtpPageSize),
                            secAddr,
                            (uint)(_numberOfOtpPages * _parms.OtpPageSize));

                        spiApiResponse response = _apiV04.EndVerifyData(20000);

                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.COMMAND_FAILED, $" {response.ResponseString} at address 0x{secAddr:X} ");
                        }
                    }
                    // The mask is shifted whether or not this address was erased, so each bit
                    // stays paired with its own address.
                    regSetMask <<= 1;
                }
            }
            else if (_parms.NumUserPages == 0x40000)
            {
                // Only address 0 is considered here, tested against bit 0x08.
                if ((readBuffer[0] & regSetMask) == 0)
                {
                    uint secAddr = 0;
                    _apiV04.EraseDevice(
                        ccSec,
                        1,
                        (uint)(_numberOfOtpPages * _parms.OtpPageSize),
                        secAddr,
                        (uint)(_numberOfOtpPages * _parms.OtpPageSize));

                    spiApiResponse response = _apiV04.EndVerifyData(20000);

                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.COMMAND_FAILED, $" {response.ResponseString} at address 0x{secAddr:X} ");
                    }
                }
            }
            else
            {
                // The three addresses 4096, 8192 and 12288 are tested against bits 0x08, 0x10 and
                // 0x20 in that order.
                for (uint secAddr = 4096; secAddr < 4 * 4096; secAddr = secAddr + 4096)
                {
                    if ((readBuffer[0] & regSetMask) == 0)
                    {
                        _apiV04.EraseDevice(
                            ccSec,
                            1,
                            (uint)(_numberOfOtpPages * _parms.OtpPageSize),
                            secAddr,
                            (uint)(_numberOfOtpPages * _parms.OtpPageSize));

                        spiApiResponse response = _apiV04.EndVerifyData(20000);

                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.COMMAND_FAILED, $" {response.ResponseString} at address 0x{secAddr:X} ");
                        }
                    }
                    // Shifted every pass so the next address is tested against the next bit up.
                    regSetMask <<= 1;
                }
            }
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
