/*
 * Runs every driver class in Jobs.Cases through whole jobs on a simulated flash part and then
 * checks what the part holds. Each test takes its driver case, a new part and the seeded data from
 * Jobs. Most tests first run a programming job and then run a second job on the same part object,
 * so what the first job wrote carries over. The checks cover data and register contents, the
 * unique ID in device info, validation that stops a job before any step, ID and lock errors that
 * stop a job before its erase, and the order of blank checks and erases for each bce value.
 */
using System.Collections.Generic;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Host;
using Xunit;

namespace AlgoGD25.Tests
{
    /// <summary>The jobs of every driver class, run as the host runs them.</summary>
    public class DriverJobTests
    {
        [Theory]
        [MemberData(nameof(Jobs.All), MemberType = typeof(Jobs))]
        public void ProgramJobLeavesTheDataAndTheConfiguredRegistersAndReportsTheUniqueId(string name)
        {
            DriverCase driver = Jobs.Cases[name];
            SimulatedFlashPart part = Jobs.Part(name);
            List<MemoryRange> ranges = Jobs.Data(driver);
            Dictionary<string, string> settings = Jobs.Settings(driver, "0x1C");
            // The B512ME job also writes its non-volatile configuration; the 0x0A given here is
            // the value checked on the part at the end.
            if (name == "AlgoGd25B512ME")
                settings["DummyCycleConfig"] = "0x0A";

            // Job 0 with bce 4 is the programming run that most tests here start from.
            JobResult result = Jobs.Run(name, part, driver.Program, 0, 4, ranges, settings);

            // The step log is the failure message, so a failed run shows which step stopped it.
            Assert.True(result.Passed, string.Join("\n", result.Steps));
            // The 700 bytes programmed from 0x180 cover addresses 384 to 1083, and all of them
            // must read back unchanged.
            Assert.Equal(ranges[0].Data, Jobs.ReadFlash(part, 0x180, ranges[0].Data.Length));
            // Drivers with SecurityAddress -1 get no second range from Jobs.Data, so only the
            // others are checked here.
            if (driver.SecurityAddress >= 0)
                Assert.Equal(ranges[1].Data, Jobs.ReadSecurityRegister(part, driver.SecurityAddress, ranges[1].Data.Length));
            // Masking with 0xFC drops the two lowest bits, so every other bit of the part's
            // register must equal the requested 0x1C.
            Assert.Equal(0x1C, part.StatusRegister1 & 0xFC);
            if (name == "AlgoGd25B512ME")
                Assert.Equal(0x0A, part.NonVolatileConfig[0]);
            // UniqueIdText is the part's ID written as spaced hex, the form the job puts into
            // DeviceInfo.
            Assert.Contains(Jobs.UniqueIdText, result.DeviceInfo);
        }

        [Theory]
        [MemberData(nameof(Jobs.All), MemberType = typeof(Jobs))]
        public void VerifyOnlyJobPassesOnTheProgrammedPartAndFailsOnAChangedByteOrRegister(string name)
        {
            DriverCase driver = Jobs.Cases[name];
            SimulatedFlashPart part = Jobs.Part(name);
            List<MemoryRange> ranges = Jobs.Data(driver);
            Assert.True(Jobs.Run(name, part, driver.Program, 0, 4, ranges, Jobs.Settings(driver, "0x1C")).Passed);

            // Job 1 with bce 0 runs against the part just programmed; with the same data and
            // register value it must pass.
            JobResult same = Jobs.Run(name, part, driver.Program, 1, 0, ranges, Jobs.Settings(driver, "0x1C"));
            Assert.True(same.Passed, string.Join("\n", same.Steps));

            // Flips bit 4 of the byte at offset 300, device address 0x180 + 300 = 684. Drivers
            // report either of the two verify codes, so both are accepted.
            ranges[0].Data[300] ^= 0x10;
            JobResult changedByte = Jobs.Run(name, part, driver.Program, 1, 0, ranges, Jobs.Settings(driver, "0x1C"));
            Assert.Contains(changedByte.Error?.ErrorCode, new ErrorCodes?[] { ErrorCodes.VerifyFail, ErrorCodes.VerifyDataFail });
            // Flips the bit back so that the register check below runs with the programmed data.
            ranges[0].Data[300] ^= 0x10;

            // The post operation only verifies: the part keeps its register and the job fails.
            JobResult otherRegister = Jobs.Run(name, part, driver.Program, 1, 0, ranges, Jobs.Settings(driver, "0x0C"));
            Assert.False(otherRegister.Passed);
            // 0x0C differs from the stored 0x1C only in bit 4, and the error message must name the
            // Status Register.
            Assert.Contains("Status Register", otherRegister.Error.Message);
            Assert.Equal(0x1C, part.StatusRegister1 & 0xFC);
        }

        [Theory]
        [MemberData(nameof(Jobs.All), MemberType = typeof(Jobs))]
        public void SecondFlowActsOnItsRegionsLeavesTheRegistersAndRefusesNoRegion(string name)
        {
            DriverCase driver = Jobs.Cases[name];
            SimulatedFlashPart part = Jobs.Part(name);
            List<MemoryRange> ranges = Jobs.Data(driver);
            Assert.True(Jobs.Run(name, part, driver.Program, 0, 4, ranges, Jobs.Settings(driver, "0x1C")).Passed);

            // An empty range list with no settings must fail with the driver's own NoRegionError;
            // if the run passed, the null code would not match.
            JobResult none = Jobs.Run(name, part, driver.Second, 0, 0, new List<MemoryRange>());
            Assert.Equal(driver.NoRegionError, none.Error?.ErrorCode);

            // The verification flow of xQxxE verifies the registers; the other second flows read them.
            string register = name == "AlgoGD25xQxxE" ? "0x1C" : "0x0C";
            JobResult second = Jobs.Run(name, part, driver.Second, 0, 0, ranges, Jobs.Settings(driver, register));
            // Whatever the second flow does, the register that the programming job set stays 0x1C,
            // even when 0x0C was asked for.
            Assert.Equal(0x1C, part.StatusRegister1 & 0xFC);
            switch (driver.Kind)
            {
                case SecondFlow.Verify:
                    Assert.True(second.Passed, string.Join("\n", second.Steps));
                    ranges[0].Data[0] ^= 0x01;
                    // Bit 0 of the first byte, at address 0x180, now differs from the part, so the
                    // same flow must fail.
                    Assert.False(Jobs.Run(name, part, driver.Second, 0, 0, ranges, Jobs.Settings(driver, register)).Passed);
                    break;
                case SecondFlow.BlankCheck:
                    // The part holds random programmed data, so a blank check of its regions
                    // reports EraseFail.
                    Assert.Equal(ErrorCodes.EraseFail, second.Error?.ErrorCode);
                    break;
                case SecondFlow.Read:
                    Assert.True(second.Passed, string.Join("\n", second.Steps));
                    Assert.Equal(ranges[0].Data, second.ReadBack[0]);
                    break;
            }
        }

        [Fact]
        public void B512MEReadFlowReportsTheConfigurationReadFromThePart()
        {
            DriverCase driver = Jobs.Cases["AlgoGd25B512ME"];
            SimulatedFlashPart part = Jobs.Part(driver.Name);
            List<MemoryRange> ranges = Jobs.Data(driver);
            var settings = new Dictionary<string, string> { ["DummyCycleConfig"] = "0x0A" };
            Assert.True(Jobs.Run(driver.Name, part, driver.Program, 0, 4, ranges, settings).Passed);

            // The read flow runs with no settings, so the reported value can only come from the
            // part.
            JobResult read = Jobs.Run(driver.Name, part, driver.Second, 0, 0, ranges);

            Assert.True(read.Passed, string.Join("\n", read.Steps));
            // The configuration byte is reported as spaced hex, starting with the 0x0A that the
            // programming job wrote.
            Assert.Contains("\"BcrRegisterAfterProgramming\":\"0A ", read.DeviceInfo);
        }

        [Theory]
        [MemberData(nameof(Jobs.All), MemberType = typeof(Jobs))]
        public void ValidationRejectsARegisterValueOutsideTheUsableMaskBeforeAnythingRuns(string name)
        {
            DriverCase driver = Jobs.Cases[name];
            SimulatedFlashPart part = Jobs.Part(name);

            // 0x1D is 0x1C with bit 0 set, and it must be refused during validation.
            JobResult result = Jobs.Run(name, part, driver.Program, 0, 4, Jobs.Data(driver), Jobs.Settings(driver, "0x1D"));

            Assert.NotEmpty(result.ValidationErrors);
            Assert.Empty(result.Steps);
            // The byte at 0x180 still reads 0xFF, as on the new part, which shows that nothing was
            // programmed.
            Assert.Equal(0xFF, Jobs.ReadFlash(part, 0x180, 1)[0]);
        }

        [Theory]
        [InlineData("AlgoGd25LB")]
        [InlineData("AlgoGd25B512ME")]
        public void ValidationRejectsClearingABitThatMustStaySet(string name)
        {
            DriverCase driver = Jobs.Cases[name];
            // Only StatusReg2 is given, set to zero; for these two drivers validation must refuse
            // it with the message below.
            var settings = new Dictionary<string, string> { ["StatusReg2"] = "0x00" };

            JobResult result = Jobs.Run(name, Jobs.Part(name), driver.Program, 0, 4, Jobs.Data(driver), settings);

            Assert.Contains(result.ValidationErrors, error => error.Message.Contains("Bit cannot be changed from 1"));
            Assert.Empty(result.Steps);
        }

        [Theory]
        [MemberData(nameof(Jobs.WithSecurityRegisters), MemberType = typeof(Jobs))]
        public void JobStopsBeforeEraseWhenItsDataTargetsALockedSecurityRegister(string name)
        {
            DriverCase driver = Jobs.Cases[name];
            SimulatedFlashPart part = Jobs.Part(name);
            // Sets the driver's lock bit in Status Register 2 before the job runs.
            part.StatusRegister2 = driver.LockBit;
            // Byte 0 is programmed to 0x00 first; an erase would turn it into 0xFF, so the last
            // check shows that the job stopped before erasing.
            Jobs.ProgramFlash(part, 0, new byte[] { 0x00 });

            JobResult result = Jobs.Run(name, part, driver.Program, 0, 4, Jobs.Data(driver));

            Assert.Equal(driver.LockError, result.Error?.ErrorCode);
            Assert.Equal(0x00, Jobs.ReadFlash(part, 0, 1)[0]);
        }

        [Theory]
        [InlineData("AlgoGd25LB", "0x0A")]
        [InlineData("AlgoGd25Q", "0x04")]
        public void FlashOnlyJobPassesOnAPartWhoseSecurityRegistersAreLocked(string name, string statusRegister2)
        {
            DriverCase driver = Jobs.Cases[name];
            SimulatedFlashPart part = Jobs.Part(name);
            part.StatusRegister2 = driver.LockBit;
            // Only the flash range is kept, so no data targets a security register.
            List<MemoryRange> flash = Jobs.Data(driver).Take(1).ToList();

            // Each StatusReg2 value keeps the part's lock bit set: 0x0A contains 0x08, and 0x04
            // equals the LB driver's...
            JobResult result = Jobs.Run(name, part, driver.Program, 0, 4, flash, new Dictionary<string, string> { ["StatusReg2"] = statusRegister2 });

            Assert.True(result.Passed, string.Join("\n", result.Steps));
            Assert.Equal(flash[0].Data, Jobs.ReadFlash(part, 0x180, flash[0].Data.Length));
        }

        [Theory]
        [InlineData("AlgoGd25Q")]
        [InlineData("AlgoGd25R256x")]
        public void JobStopsOnAPartWithAnotherId(string name)
        {
            DriverCase driver = Jobs.Cases[name];
            // The part gets this explicit ID in place of the driver's ChipId.
            SimulatedFlashPart part = Jobs.Part(name, new byte[] { 0xC8, 0x40, 0x99 });
            Jobs.ProgramFlash(part, 0, new byte[] { 0x00 });

            JobResult result = Jobs.Run(name, part, driver.Program, 0, 4, Jobs.Data(driver));

            Assert.Equal(ErrorCodes.DeviceIdError, result.Error?.ErrorCode);
            Assert.Equal(0x00, Jobs.ReadFlash(part, 0, 1)[0]);
        }

        /// <summary>
        /// Yields four rows per driver, for bce 4 down to 1, each with the expected letters: B for
        /// a flash blank check and E for a successful erase.
        /// </summary>
        public static IEnumerable<object[]> BceCases =>
            Jobs.Cases.Keys.SelectMany(name => new[]
            {
                // AlgoGd25 programs where the others blank-check after the erase.
                new object[] { name, 4, name == "AlgoGd25" ? "BE" : "BEB" },
                new object[] { name, 3, name == "AlgoGd25" ? "E" : "EB" },
                new object[] { name, 2, name == "AlgoGd25" ? "" : "B" },
                new object[] { name, 1, "E" },
            });

        [Theory]
        [MemberData(nameof(BceCases))]
        public void BceProcessQueuesItsBlankChecksAndErase(string name, int bce, string expected)
        {
            DriverCase driver = Jobs.Cases[name];
            BaseAlgo algo = Jobs.Driver(name);
            List<MemoryRange> flash = Jobs.Data(driver).Take(1).ToList();

            // JobRunner is called directly with the same algo instance whose EraseOperation name
            // is matched below; Jobs.Run would create a different driver.
            JobResult result = JobRunner.Run(algo, new AlgoFpgaApiv04(Jobs.Part(name)), driver.Program, 0, bce, flash);

            // Each step becomes B, E or nothing, and the letters are joined in step order; for
            // example, bce 4 on AlgoGd25LB must give BEB.
            string steps = string.Concat(result.Steps.Select(step =>
                step.StartsWith("Blank check: Flash") ? "B" : step == $"Run: {algo.EraseOperation.Name} - ok" ? "E" : ""));
            Assert.Equal(expected, steps);
        }
    }
}
