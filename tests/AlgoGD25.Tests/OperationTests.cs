using System;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoGD25.AlgoGd25B;
using AlgoGD25.AlgoGd25LBxxx;
using AlgoGD25.AlgoGd25R;
using AlgoGD25.AlgoGD25xQxxE;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;

namespace AlgoGD25.Tests
{
    /// <summary>The operations that the jobs rest on, built over a part and run as a caller would.</summary>
    public class OperationTests
    {
        /// <summary>
        /// Used only by ProgramSecurityRegister, which writes 0x12 0x34; a register that keeps
        /// these bytes can then be told apart from an erased one that reads 0xFF 0xFF.
        /// </summary>
        private static readonly SQspiCommandParameters ProgramSecurity = new SQspiCommandParameters("Program Security Registers", 0x42, 1, 1, 1, 3, 0, 0, 5, 6);

        /// <summary>A driver's settings over a part, from the driver's own Init.</summary>
        private static (AlgoGd25 Driver, AlgoFpgaApiv04 Api) Setup(string name, SimulatedFlashPart part)
        {
            var driver = (AlgoGd25)Jobs.Driver(name);
            var api = new AlgoFpgaApiv04(part);
            // The API is assigned before Init, and every setup in this file keeps that order.
            driver.FpgaApi = api;
            driver.Init();
            return (driver, api);
        }

        private static void ProgramSecurityRegister(AlgoFpgaApiv04 api, uint address)
        {
            // Asserts that the write succeeded, so a later 0xFF 0xFF can only come from an erase.
            Assert.False(api.WriteCmdFifoData(ProgramSecurity, address, new byte[] { 0x12, 0x34 }, true, true).Fail);
        }

        [Fact]
        public void EraseWithOtpSupportErasesTheArrayAndEveryUnlockedSecurityRegisterOnly()
        {
            SimulatedFlashPart part = Jobs.Part("AlgoGd2532C");
            var (driver, api) = Setup("AlgoGd2532C", part);
            // One array byte and two security registers are programmed so that the erase result of
            // each can be checked on its own.
            Jobs.ProgramFlash(part, 0x3FFF00, new byte[] { 0x00 });
            ProgramSecurityRegister(api, 0x1000);
            ProgramSecurityRegister(api, 0x2000);
            // With Status Register 2 at 0x10, the test expects the register at 0x2000 to keep its
            // bytes while the one at 0x1000 is erased.
            part.StatusRegister2 = 0x10;

            new AlgoGd25EraseWithOtpSupport(api, driver.Parameters, 4).Run();

            Assert.Equal(0xFF, Jobs.ReadFlash(part, 0x3FFF00, 1)[0]);
            Assert.Equal(new byte[] { 0xFF, 0xFF }, Jobs.ReadSecurityRegister(part, 0x1000, 2));
            Assert.Equal(new byte[] { 0x12, 0x34 }, Jobs.ReadSecurityRegister(part, 0x2000, 2));
        }

        /// <summary>A status register whose bit 2 (and WEL) stays set whatever is written.</summary>
        private class StuckStatusRegister : IAlgoApi
        {
            /// <summary>
            /// Every bit in Stuck stays set in whatever is written; _value holds the last write.
            /// </summary>
            public byte Stuck;
            private byte _value;

            public spiApiResponse WriteRegister(SQspiCommandParameters command, byte value, uint count)
            {
                // For example, writing 0x00 with Stuck 0x04 stores 0x04, and every later read
                // returns that.
                _value = (byte)(value | Stuck);
                return new spiApiResponse();
            }

            public spiApiResponse ReadSpecialData(byte dataType, uint count, uint timeoutMs, uint address)
            {
                // Ignores its arguments and returns the one stored byte, so every register read
                // sees the last write.
                return new spiApiResponse { ResponseData = new[] { _value } };
            }

            public string CreateStringFromBuffer(string prefix, byte[] buffer) => prefix;
        }

        [Fact]
        public void ClearStatusRegisterFailsOnAUsableBitThatDidNotClearOnly()
        {
            // With mask 0x9C, a stuck 0x02 gives 0x02 & 0x9C = 0 and the clear passes; a stuck
            // 0x04 gives 0x04 & 0x9C = 0x04 and the clear must throw SpiCompareFail.
            var settings = new StdSpiAlgorithmSettings { StatusRegisterMask = 0x9C };

            new ClearStatusRegister(new StuckStatusRegister { Stuck = 0x02 }, settings, 0).Run();
            var error = Assert.Throws<ViperException>(() => new ClearStatusRegister(new StuckStatusRegister { Stuck = 0x04 }, settings, 0).Run());
            Assert.Equal(ErrorCodes.SpiCompareFail, error.ErrorCode);
        }

        [Fact]
        public void LBxxxSecuritySettingsRefuseALockedSecurityRegisterAndLiftWriteProtection()
        {
            SimulatedFlashPart part = Jobs.Part("AlgoGd25B512ME");
            // The configuration byte is set before PowerUp so the part starts with it. A page
            // program at address 0 then fails until the check has run, and succeeds after it.
            part.NonVolatileConfig[3] = 0xFB;
            part.PowerUp();
            var (driver, api) = Setup("AlgoGd25B512ME", part);
            var check = new AlgoGd25LBxxxCheckSecuirtySettings(api, driver.Parameters);

            Assert.True(api.WriteCmdFifoData(new SQspiCommandParameters("Page Program", 0x02, 1, 1, 1, 3, 0, 0, 5, 6), 0, new byte[] { 0 }, true, true).Fail);
            check.Run();
            Assert.False(api.WriteCmdFifoData(new SQspiCommandParameters("Page Program", 0x02, 1, 1, 1, 3, 0, 0, 5, 6), 0, new byte[] { 0 }, true, true).Fail);

            // With NonVolatileConfig[1] at 0xFF and OtpDataFlags 0x08 on the driver, the same
            // check must refuse with SpiOperationFailed.
            part.NonVolatileConfig[1] = 0xFF;
            driver.OtpDataFlags = 0x08;
            Assert.Equal(ErrorCodes.SpiOperationFailed, Assert.Throws<ViperException>(check.Run).ErrorCode);
        }

        [Fact]
        public void LBxxxConfigurationRegisterWritesAndVerifiesTheNonVolatileRegister()
        {
            SimulatedFlashPart part = Jobs.Part("AlgoGd25B512ME");
            var (driver, api) = Setup("AlgoGd25B512ME", part);
            var register = new AlgoGd25LBxxxConfigurationRegister(api, driver.Parameters) { DummyCycleConfig = 0x0A };

            // In ProgrammingAndVerify mode the operation writes 0x0A into the first non-volatile
            // configuration byte.
            driver.Parameters.JobOperation = JobOperation.ProgrammingAndVerify;
            register.Run();
            Assert.Equal(0x0A, part.NonVolatileConfig[0]);

            // In Verification mode a different value must throw VerifyDataFail and leave the
            // stored 0x0A as it was, so this mode does not write.
            register.DummyCycleConfig = 0x08;
            driver.Parameters.JobOperation = JobOperation.Verification;
            Assert.Equal(ErrorCodes.VerifyDataFail, Assert.Throws<ViperException>(register.Run).ErrorCode);
            Assert.Equal(0x0A, part.NonVolatileConfig[0]);
        }

        [Fact]
        public void LBxxxEnable4ByteAddressingPutsThePartInFourByteMode()
        {
            SimulatedFlashPart part = Jobs.Part("AlgoGd25B512ME");
            var (driver, api) = Setup("AlgoGd25B512ME", part);

            new AlgoGd25LBxxxEnable4ByteAddressing(api, driver.Parameters).Run();

            Assert.True(part.FourByteAddressMode);
        }

        [Fact]
        public void LBxxxEraseWithOtpSupportErasesTheSecurityRegistersUnlessTheConfigurationLocksThem()
        {
            SimulatedFlashPart part = Jobs.Part("AlgoGd25B512ME");
            var (driver, api) = Setup("AlgoGd25B512ME", part);
            var erase = new AlgoGd25LBxxxEraseWithOtpSupport(api, driver.Parameters, 16);
            // 0x3FFFF00 lies above 0xFFFFFF, the highest address three address bytes can reach, so
            // this byte checks that the erase covers the array past that limit.
            Jobs.ProgramFlash(part, 0x3FFFF00, new byte[] { 0x00 });
            ProgramSecurityRegister(api, 0x0F00);

            erase.Run();
            Assert.Equal(0xFF, Jobs.ReadFlash(part, 0x3FFFF00, 1)[0]);
            Assert.Equal(new byte[] { 0xFF, 0xFF }, Jobs.ReadSecurityRegister(part, 0x0F00, 2));

            // The register is programmed again and NonVolatileConfig[1] is set to 0xFF; the second
            // erase must then keep 0x12 0x34.
            ProgramSecurityRegister(api, 0x0F00);
            part.NonVolatileConfig[1] = 0xFF;
            erase.Run();
            Assert.Equal(new byte[] { 0x12, 0x34 }, Jobs.ReadSecurityRegister(part, 0x0F00, 2));
        }

        [Fact]
        public void LBxxxReadUniqueIdStoresThePartsId()
        {
            // Built over an AlgoGd25Q driver and part; the stored UniqueId must equal the bytes
            // that Jobs gives every part.
            var (driver, api) = Setup("AlgoGd25Q", Jobs.Part("AlgoGd25Q"));

            new AlgoGd25LBxxxReadUniqueId(api, driver.Parameters).Run();

            Assert.Equal(Jobs.UniqueId, driver.Parameters.UniqueId);
        }

        [Fact]
        public void BClearStatusRegister3BytesClearsAllThreeRegisters()
        {
            SimulatedFlashPart part = Jobs.Part("AlgoGd2532C");
            // All three registers are set non-zero first, so reading back zero shows that each one
            // was cleared.
            part.StatusRegister1 = 0x1C;
            part.StatusRegister2 = 0x40;
            part.StatusRegister3 = 0x60;
            var (driver, api) = Setup("AlgoGd2532C", part);

            new AlgoGd25BClearStatusRegister3Bytes(api, driver.Parameters).Run();

            Assert.Equal(new byte[] { 0, 0, 0 }, new[] { part.StatusRegister1, part.StatusRegister2, part.StatusRegister3 });
        }

        [Fact]
        public void BStatusRegister3BytesWritesVerifiesAndReadsTheRegisters()
        {
            SimulatedFlashPart part = Jobs.Part("AlgoGd2532C");
            var (driver, api) = Setup("AlgoGd2532C", part);
            var register = new AlgoGd25BStatusRegister3Bytes(api, driver.Parameters) { StatusReg1 = 0x1C, StatusReg2 = 0x02, StatusReg3 = 0x40 };

            // In Program mode the three values are written and recorded, in order, in
            // StatusRegisterAfterProgramming.
            driver.Parameters.JobOperation = JobOperation.Program;
            register.Run();
            Assert.Equal(new byte[] { 0x1C, 0x02, 0x40 }, driver.Parameters.StatusRegisterAfterProgramming);

            // The part still holds 0x40 in register 3, so verifying 0x20 throws
            // GetFlashStatusRegisterFail.
            register.StatusReg3 = 0x20;
            driver.Parameters.JobOperation = JobOperation.Verify;
            Assert.Equal(ErrorCodes.GetFlashStatusRegisterFail, Assert.Throws<ViperException>(register.Run).ErrorCode);

            // In Read mode the part's register is copied back into the property, which turns
            // StatusReg3 from 0x20 into 0x40.
            driver.Parameters.JobOperation = JobOperation.Read;
            register.Run();
            Assert.Equal(0x40, register.StatusReg3);
        }

        [Fact]
        public void XQxxEFourByteProtectionCheckTestsTheLockBitOfTheThirdSecurityRegister()
        {
            SimulatedFlashPart part = Jobs.Part("AlgoGD25xQxxE");
            // The class has the same name as its namespace, so it is written out in full. Its
            // properties are set before the API and Init, and CheckForSecurityRegisterData with
            // region index 3 gives the check the third security register to test.
            var driver = (AlgoGD25.AlgoGD25xQxxE.AlgoGD25xQxxE)Jobs.Driver("AlgoGD25xQxxE");
            driver.Support4ByteAddressing = true;
            driver.NumberOfSecurityRegisters = 3;
            driver.Gd25SecurityRegisterOffset = new byte[] { 0x00, 0x10, 0x20 };
            driver.FpgaApi = new AlgoFpgaApiv04(part);
            driver.Init();
            driver.CheckForSecurityRegisterData(new[] { new MemoryRange { MemoryRegionIndex = 3 } });
            var check = new AlgoGD25xQxxE_CheckSecurityRegisterProtection(driver.FpgaApiV04, driver.Parameters);

            // With 0x10 in Status Register 2 the check passes; with 0x40 it must throw
            // ProductionProcessInvalidInput.
            part.StatusRegister2 = 0x10;
            check.Run();
            part.StatusRegister2 = 0x40;
            Assert.Equal(ErrorCodes.ProductionProcessInvalidInput, Assert.Throws<ViperException>(check.Run).ErrorCode);
        }

        [Theory]
        [InlineData("AlgoGd2532C", 3, 0x20)]
        [InlineData("AlgoGd25Fxxx", 4, 0x20)]
        [InlineData("AlgoGd25R", 3, 0x40)]
        [InlineData("AlgoGd25R256x", 3, 0x20)]
        public void StatusRegisterClearLeavesStatusRegister3AtItsDefault(string name, int index, byte statusRegister3)
        {
            // index picks each driver's status-register clear from its PreRegionOperations.
            // Register 3 gets a non-zero value for that driver, and the clear must leave it
            // unchanged.
            SimulatedFlashPart part = Jobs.Part(name);
            part.StatusRegister3 = statusRegister3;
            var (driver, _) = Setup(name, part);

            driver.PreRegionOperations[index].Run();

            Assert.Equal(statusRegister3, part.StatusRegister3);
        }

        [Fact]
        public void StatusRegisterClearComparesRegister2UnderItsOwnOtpMaskWhenAnotherClearIsBuiltLater()
        {
            SimulatedFlashPart part = Jobs.Part("AlgoGd25R");
            part.StatusRegister2 = 0x08;
            var (r, api) = Setup("AlgoGd25R", part);
            // Builds another clear with an OTP mask of 0xFF for register 2 but never runs it. The
            // driver's own clear at index 3 must still pass with 0x08 in Status Register 2.
            new AlgoGd25RClearStatusRegister3Bytes(api, r.Parameters, maskOtpBitsRegister2: 0xFF);
            r.PreRegionOperations[3].Run();

            // A second driver over the same part repeats this with a two-byte clear. The test has
            // no assertions and passes when neither Run throws.
            var (b512, _) = Setup("AlgoGd25B512ME", part);
            new AlgoGd25BClearStatusRegister2Bytes(api, b512.Parameters);
            b512.PreRegionOperations[4].Run();
        }

        /// <summary>The API over a part whose reads all fail.</summary>
        private class FailingReads : IAlgoFpgaV04
        {
            private readonly AlgoFpgaApiv04 _api;

            public FailingReads(SimulatedFlashPart part) => _api = new AlgoFpgaApiv04(part);

            public spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint lengthBytes, uint count, out byte[] data)
            {
                // Every data read fails with "No response" and returns count zero bytes; every
                // other call goes to a real API over the same part.
                data = new byte[count];
                return new spiApiResponse { Fail = true, ResponseString = "No response" };
            }

            public spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data, bool writeEnable, bool waitReady) =>
                _api.WriteCmdFifoData(command, address, data, writeEnable, waitReady);
            public spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data) => _api.WriteCmdFifoData(command, address, data);
            public spiApiResponse EraseDevice(SQspiCommandParameters command, uint count, uint size, uint address, uint sectorLength) =>
                _api.EraseDevice(command, count, size, address, sectorLength);
            public spiApiResponse EndVerifyData(uint timeoutMs) => _api.EndVerifyData(timeoutMs);
            public void ResetCommandInterface() => _api.ResetCommandInterface();
            public spiApiResponse WriteRegister(SQspiCommandParameters command, byte value, uint count) => _api.WriteRegister(command, value, count);
            public spiApiResponse ReadSpecialData(byte dataType, uint count, uint timeoutMs, uint address) => _api.ReadSpecialData(dataType, count, timeoutMs, address);
            public string CreateStringFromBuffer(string prefix, byte[] buffer) => _api.CreateStringFromBuffer(prefix, buffer);
        }

        [Fact]
        public void StatusRegisterChecksStopWhenTheReadFails()
        {
            SimulatedFlashPart part = Jobs.Part("AlgoGd25UF");
            var (driver, _) = Setup("AlgoGd25UF", part);
            // The operations below take the failing API together with the driver's Parameters,
            // which Setup initialised over a working API.
            var api = new FailingReads(part);
            driver.OtpDataFlags = 0x08;

            // The first operation reports the failed read as ReadDataFail; the other two are
            // checked by their message, which must name Status Register 1.
            Assert.Equal(ErrorCodes.ReadDataFail,
                Assert.Throws<ViperException>(new AlgoGd25CheckSecurityRegisterProtection(api, driver.Parameters).Run).ErrorCode);
            Assert.Contains("Failed to read Status Register 1",
                Assert.Throws<ViperException>(new AlgoGd25ClearStatusRegister3BytesTypeB(api, driver.Parameters).Run).Message);
            Assert.Contains("Failed to read Status Register 1",
                Assert.Throws<ViperException>(new AlgoGd25RClearStatusRegister3Bytes(api, driver.Parameters).Run).Message);
        }
    }
}
