/*
 * Describes one 512-Mbit serial flash device to the programming framework. The constructor sets
 * fixed device constants and register tables and builds the footnote text. Init turns these into
 * one shared settings object and builds the operation objects and two memory regions.
 * ConstructOperationQueue then picks pre-region operations by list position to set the run order
 * for a flow. Validate and ConstructOperationQueue rely on the lists Init fills, and
 * CollectDeviceInfo relies on the Parameters object it creates. Values gathered during a run land
 * in Parameters, and CollectDeviceInfo reports them as JSON and then resets them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using AlgoGD25.AlgoGd25B;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoGD25.AlgoGd25B512ME
{
	/// <summary>
	/// Builds on the 32C algorithm and adds a security register page count, configuration register
	/// default, mask and OTP tables, and a status mask byte. It replaces Init, queue building,
	/// device info and validation.
	/// </summary>
	public class AlgoGd25B512ME : AlgoGd2532C.AlgoGd2532C
	{
		/// <summary>
		/// Page count of the security register region. It is passed to the erase operation and to
		/// the security register region, in the same place where the flash region takes
		/// NumUserPages.
		/// </summary>
		protected uint NumberOfOtpRegionPages { get; set; }
		public byte[] Gd25ConfigRegisterDefault { get; set; }
		public byte[] Gd25ConfigRegisterMask { get; set; }
		/// <summary>
		/// Handed to both the pre-run configuration clear and the post-run configuration register
		/// operation.
		/// </summary>
		public byte[] Gd25ConfigRegisterOtp { get; set; }
		/// <summary>
		/// Passed with the two status register default bytes to the pre-run status register clear.
		/// </summary>
		public byte MaskOtpBits { get; set; }
		public AlgoGd25B512ME()
		{
			Name = "GigaDevice Gd25Bxx support";

			DriverFeature = "Standard Support";

			Keywords = "Serial Flash Memory";

			Manufacturer = ManufacturerList.GigaDevice;

			AlgoTypeVersion = 1;

			Version = 0;

			AlgoFlavor = 0;

			DeviceId = 0x5D8F;

			MemorySize = "512-Mbit";

			DeviceMenuName = "GD25B512MEYIG";

			PartNamesString = "GD25B512MEYIG,GD25B512MEYJG,GD25B512MEYEG,GD25B512MEYFG," +
							  "GD25B512MEY3G,GD25B512MEY2G,GD25B512MEYAG";

			DevicePackage = "WSON8";

			AdapterListString = "120104";

			ChipId = new byte[] { 0xC8, 0x47, 0x1A, 0xFF }; // CxSTATE FFFFFFC8xx471Axx

			// 262144 pages × 256-byte PageSize = 67,108,864 bytes = 536,870,912 bits, which agrees
			// with the "512-Mbit" MemorySize.
			NumUserPages = 262144;
			NumberOfOtpRegionPages = 16;

			HasResetPin = false;

			Gd25StatusRegisterDefault = new byte[] { 0x00, 0x02 };
			Gd25StatusRegisterMask = new byte[] { 0xFC, 0x0A };
			Gd25ConfigRegisterDefault = new byte[] { 0x06, 0xFF, 0xFF, 0xFF, 0xFE, 0xFF, 0xFF };
			Gd25ConfigRegisterMask = new byte[] { 0x1F, 0x00, 0xFF, 0x0C, 0x01, 0x01, 0x03 };
			Gd25ConfigRegisterOtp = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
			MaskOtpBits = 0xF7;
			PageSize = 256;
			// Derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it must come
			// after all four are set, and changing any of them changes the id.
			DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

			ClockSpeed = ClockFrequency.Freq_60_25;
			InitTimeoutMs = 3000;
			BusyTimeoutMs = 500;
			IoVoltage = VoltageLevel.Voltage33;

			FootNotes = "Register definition: ";

			// Each register section is appended to the text started above, so the order of these
			// blocks is the order in which they read.
			FootNotes +=
				"\nStatus Register 1: S7 - S0\n" +
				"  Bit		Name                                Settings\n" +
				"   7		Status Register Protection 0        0: Disabled (Default), 1: Enabled\n" +
				"  6-2		Block Protect Bits[4:0]             See Protected Area Table";
			FootNotes +=
				"\n\nStatus Register 2: S15 - S8\n" +
				"  Bit		Name                                Settings\n" +
				"  11		Security Register Lock Bit          0: Unlocked, 1: Locked (OTP)\n" +
				"   9		Reserved as 1\n";
			FootNotes +=
				"\nConfiguration Register Byte 1: 7 - 0\n" +
				"  Bit		Name                                Settings\n" +
				"  4-0		Dummy Cycle Configuration           Default: 6 (0x06)\n\n" +
				"Minimum value for dummy cycle configuration is 3 (0x03), maximum value is 30 (0x1E)";
			FootNotes +=
				"\n\nConfiguration Register Byte 3: 7 - 0\n" +
				"  Bit		Name                                Settings\n" +
				"  7-4		On Die Termination                  Default: ODT Disabled (0b1111xxxx)\n" +
				"  3-0		Driver Strength Configuration       Default: 50 Ohm (0xFF)";
			FootNotes +=
				"\n\nConfiguration Register Byte 4: 7 - 0\n" +
				"  Bit		Name                                Settings	\n" +
				"   3		DLP Configuration                   Default: DLP Disabled (0bxxxx1xxx)\n" +
				"   2		Protection Configuration            Default: BP Protection (0bxxxxx1xx)";
			FootNotes +=
				"\n\nConfiguration Register Byte 5: 7 - 0\n" +
				"  Bit		Name                                Settings\n" +
				"   0		Beyond 128Mb Address Configuration  0: Enabled, 1: Disabled (Default)";
			FootNotes +=
				"\n\nConfiguration Register Byte 6: 7 - 0\n" +
				"  Bit		Name                                Settings\n" +
				"   0		XIP Configuration                   0: Enabled, 1: Disabled (Default)";
			FootNotes +=
				"\n\nConfiguration Register byte 7: 7 - 0\n" +
				"  Bit		Name                                Settings\n" +
				"  1-0		Wrap Configuration                  11: Wrap Disabled (Default), 10: 64-Byte Wrap, 01: 32-Byte Wrap, 00: 16-Byte Wrap";

			PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17&SKIP", "EX18" };

			AlgoVersioning = new AlgoVersioning("spi_V04");
		}

		// Initialize any objects that are used by this Algorithm
		public override void Init()
		{
			// Convert the strings to specific data types
			AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
			PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

			// AlgoFpgaApiV04
			FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

			// Common Parameters
			Parameters = new AlgoGd25AlgorithmSettings(this)
			{
				DutId = DutId,
				PageSize = PageSize,
				OtpPageSize = PageSize,
				NumUserPages = NumUserPages,
				ClockSpeed = ClockSpeed,
				DataWidth = DataWidth,
				DataMode = DataMode,
				IoVoltage = IoVoltage,
				InitTimeoutMs = InitTimeoutMs,
				BusyTimeoutMs = BusyTimeoutMs,
				EraseTimeoutMs = EraseTimeoutMs,
				ChipId = ChipId,
				BlankState = BlankState,

				Gd25StatusRegisterDefault = Gd25StatusRegisterDefault,
				Gd25StatusRegisterMask = Gd25StatusRegisterMask,
				Gd25ConfigRegisterDefault = Gd25ConfigRegisterDefault,
				Gd25ConfigRegisterMask = Gd25ConfigRegisterMask,
				StatusRegisterCount = 2
			};

			// Common Spi Operations
			PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
			PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
			// Erase receives the security register page count as well as the shared settings.
			EraseOperation = new AlgoGd25BErase(FpgaApiV04, Parameters, NumberOfOtpRegionPages);

			// Special Operation Commands
			SQspiCommandParameters ReadCmd = new SQspiCommandParameters
			("4-Byte Read Data Bytes at Higher Speed", 0x0C, 1, 1, 1, 4, 0x0, 8);

			// Differs from ReadCmd only in its opcode and in the fifth argument, 4 instead of 1.
			SQspiCommandParameters FastReadCmd = new SQspiCommandParameters
			("4-Byte Quad Output Fast Read", 0x6C, 1, 1, 4, 4, 0x0, 8);

			SQspiCommandParameters ProgramCmd = new SQspiCommandParameters
			("4-Byte Quad Page Program", 0x34, 1, 1, 4, 4, 0x0, 0, 5, 6, 0xFC, 0x0, 0xFF);

			// The security register read and program commands go to the security register region
			// below, as the flash commands go to the flash region.
			SQspiCommandParameters SecurityReadCmd = new SQspiCommandParameters
			("Read Security Register", 0x48, 1, 1, 1, 4, 0x0, 8);

			SQspiCommandParameters SecurityProgramCmd = new SQspiCommandParameters
			("Program Security Registers", 0x42, 1, 1, 1, 4, 0x0, 0, 5, 6, 0xFC, 0x0, 0xFF);

			// Regions
			IDictionary<string, string> regionOptions = new Dictionary<string, string> { };
			// The flash region is added before the security register. CheckForSecurityRegisterData
			// treats MemoryRegionIndex 1 as the security register, so this add order must be kept.
			FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, regionOptions,
				FpgaApiV04, Parameters, ReadCmd, FastReadCmd, ProgramCmd);
			MemoryRegions.Add(FlashCrc32);

			IDictionary<string, string> regionOptions1 = new Dictionary<string, string> { };
			SecurityRegister1 = new AlgoGd25SecurityRegister("Security Register", NumberOfOtpRegionPages, regionOptions1,
				FpgaApiV04, Parameters, SecurityReadCmd, SecurityProgramCmd, 0);
			MemoryRegions.Add(SecurityRegister1);

			// Preliminary Operations
			PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
			// ConstructOperationQueue picks these by position: 0 ID check, 1 four-byte addressing,
			// 2 security settings check, 3 unique ID, 4 status clear, 5 configuration clear, 6
			// status read, 7 configuration read. Inserting or moving an entry changes which step
			// each queue slot runs.
			PreRegionOperations.Add(new AlgoGd25BEnable4ByteAddressing(FpgaApiV04, Parameters));
			PreRegionOperations.Add(new AlgoGd25B512MECheckSecuritySettings(FpgaApiV04, Parameters));
			PreRegionOperations.Add(new AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));
			// The two status register default bytes are passed separately, together with
			// MaskOtpBits.
			PreRegionOperations.Add(new AlgoGd25BClearStatusRegister2Bytes(FpgaApiV04, Parameters, Gd25StatusRegisterDefault[0], Gd25StatusRegisterDefault[1], MaskOtpBits));
			PreRegionOperations.Add(new AlgoGd25LBxxx.AlgoGd25LBxxxClearConfigRegister(FpgaApiV04, Parameters, Gd25ConfigRegisterOtp));
			PreRegionOperations.Add(new AlgoGd25ReadStatusRegister(FpgaApiV04, Parameters));
			PreRegionOperations.Add(new AlgoGd25B512MEReadConfigurationRegister(FpgaApiV04, Parameters));

			// Post Operations
			PostRegionOperations.Add(new AlgoGd25BStatusRegister2Bytes(FpgaApiV04, Parameters, Gd25StatusRegisterDefault));
			// Post operations run in list order at the end of every queue, so the status register
			// operation runs before this configuration register one.
			PostRegionOperations.Add(new AlgoGd25B512MEConfigurationRegister(FpgaApiV04, Parameters, Gd25ConfigRegisterOtp));
		}

		// Create a Json string containing device info.
		public override string CollectDeviceInfo()
		{
			string deviceId = $"{DutId:X2}";
			// Byte 0 of ChipId is reported on its own, and bytes 1 to 3 are joined with spaces as
			// the UF contents.
			string chipId = $"{Parameters.ChipId[0]:X2}";
			string ufContent = $"{Parameters.ChipId[1]:X2} {Parameters.ChipId[2]:X2} {Parameters.ChipId[3]:X2}";
			string uniqueId = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
			string registerBeforeProgram = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterBeforeProgramming);
			string registerAfterProgram = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterAfterProgramming);
			string bcrBeforeProgram = FpgaApi.CreateStringFromBuffer("", Parameters.Gd25ConfigRegisterBeforeProgramming);
			string bcrAfterProgram = FpgaApi.CreateStringFromBuffer("", Parameters.Gd25ConfigRegisterAfterProgramming);
			string programmedBytes = $"{Parameters.ProgrammedBytes:X8}";

			// The status register strings are cut to StatusRegisterCount × 3 characters, which is
			// 6 for the count of 2 set in Init. If the formatted string is shorter than that,
			// Substring throws ArgumentOutOfRangeException.
			var deviceInfo = new
			{
				CollectDeviceInfo = new
				{
					DeviceID = deviceId.TrimEnd(' '),
					ChipId = chipId.TrimEnd(' '),
					UfContents = ufContent.TrimEnd(' '),
					UniqueId = uniqueId.TrimEnd(' '),
					StatusRegisterBeforeProgramming = registerBeforeProgram.Substring(0, Parameters.StatusRegisterCount * 3).TrimEnd(' '),
					StatusRegisterAfterProgramming = registerAfterProgram.Substring(0, Parameters.StatusRegisterCount * 3).TrimEnd(' '),
					BcrRegisterBeforeProgramming = bcrBeforeProgram.TrimEnd(' '),
					BcrRegisterAfterProgramming = bcrAfterProgram.TrimEnd(' '),
					ProgrammedBytes = programmedBytes.TrimEnd(' '),
					
					Errors = Parameters.Failures.TrimEnd(' ')
				},
				AdditionalInfo = new { }
			};

			// The anonymous object's property names become the JSON keys, with everything nested
			// under "CollectDeviceInfo" and an empty "AdditionalInfo".
			string deviceInfoString = JsonConvert.SerializeObject(deviceInfo);

			Logger.Info("{0}", deviceInfoString);

			// Reset the values in case the algo needs to be run again
			Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
			// Array.Clear zeroes these arrays in place. This needs every array to exist, because a
			// null buffer throws ArgumentNullException.
			Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
			Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
			Array.Clear(Parameters.Gd25ConfigRegisterBeforeProgramming, 0, Parameters.Gd25ConfigRegisterBeforeProgramming.Length);
			Array.Clear(Parameters.Gd25ConfigRegisterAfterProgramming, 0, Parameters.Gd25ConfigRegisterAfterProgramming.Length);
			// The counter and the failure text are reset as well. Failures returns to "None"
			// rather than an empty string.
			Parameters.ProgrammedBytes = 0;
			Parameters.Failures = "None"; // Reset value
			return deviceInfoString;
		}

		// Construct an Operation Queue appropriate for the selected algorithm workflow
		public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
		{
			// The return queue
			var sQueue = new Queue<DriverOperation>();

			// Integer version of the job processing
			var jobProcessInt = Convert.ToInt32(JobProcessEnum);

			// These five steps are queued for every flow type, before the Program or Read branch.
			// Their order differs from the add order: ID check, unique ID, status read, four-byte
			// addressing, configuration read.
			sQueue.Enqueue(new DriverOperation(DriverOperationType.RunSpi, PreRegionOperations[0], null)); // Id Check
			sQueue.Enqueue(new DriverOperation(DriverOperationType.RunSpi, PreRegionOperations[3], null)); // Read/Verify Unique ID
			sQueue.Enqueue(new DriverOperation(DriverOperationType.RunSpi, PreRegionOperations[6], null)); // Verify Status Register
			sQueue.Enqueue(new DriverOperation(DriverOperationType.RunSpi, PreRegionOperations[1], null)); // Enable 4-byte addressing
			sQueue.Enqueue(new DriverOperation(DriverOperationType.RunSpi, PreRegionOperations[7], null)); // Verify Config Register

			// A flow type other than Program or Read gets only the five common steps plus the post
			// operations.
			if (type == ExecutionFlowType.Program)
			{
				// Set JobOperation Parameter
				Parameters.JobOperation = jobProcessInt == 0 ? JobOperation.JobProcessExecuteWrite : JobOperation.JobProcessPgmOnly;

				// JobProcessEnum 0 maps to ExecuteWrite and any other value to PgmOnly. Only
				// ExecuteWrite queues the three device-changing steps below.
				if (Parameters.JobOperation == JobOperation.JobProcessExecuteWrite)
				{
					// Index 2 is AlgoGd25B512MECheckSecuritySettings, which rejects a locked
					// security register when data targets it and sends a global unlock only if WPS
					// reads 0.
					sQueue.Enqueue(new DriverOperation(DriverOperationType.RunSpi, PreRegionOperations[2], null)); // Global Unlock
					sQueue.Enqueue(new DriverOperation(DriverOperationType.RunSpi, PreRegionOperations[4], null)); // Clear the Status Register Protection Bits
					sQueue.Enqueue(new DriverOperation(DriverOperationType.RunSpi, PreRegionOperations[5], null)); // Clear the Configuration Register
				}

				// JobBceProcessEnum values map to steps as follows: 4 gives blank-check-erase,
				// erase, then blank check; 3 gives erase and blank check; 1 gives erase only; 2
				// gives blank check only. Any other value, such as 0, queues none of these.
				int jobBceProcessInt = Convert.ToInt32(JobBceProcessEnum);
				// BlankCheckErase (with or without BCE)
				if (jobBceProcessInt == 4)
				{
					sQueue.Enqueue(new DriverOperation(DriverOperationType.RunBlankCheckErase, null, enabledRegions));
				}

				// Erase (with or without BCE)
				if (jobBceProcessInt is 4 or 3 or 1)
				{
					sQueue.Enqueue(new DriverOperation(DriverOperationType.RunErase, EraseOperation, null));
				}

				// Blank Check
				if (jobBceProcessInt is 4 or 3 or 2)
				{
					sQueue.Enqueue(new DriverOperation(DriverOperationType.RunBlankCheck, null, enabledRegions));
				}

				// CreateMemoryWorkItem depending on region enabling
				if (enabledRegions != null && enabledRegions.Length != 0)
				{
					// Job process 0 queues a program then a verify, 1 queues a verify only, and
					// other values queue no work item. With no enabled regions, the Program flow
					// skips work items without an error, unlike Read.
					switch (jobProcessInt)
					{
						case 0: // Program
							{
								sQueue.Enqueue(new DriverOperation(DriverOperationType.MemoryWorkItemProg, null, enabledRegions));
								sQueue.Enqueue(new DriverOperation(DriverOperationType.MemoryWorkItemVerify, null, enabledRegions));
							}
							break;
						case 1: // Verify
							sQueue.Enqueue(new DriverOperation(DriverOperationType.MemoryWorkItemVerify, null, enabledRegions));
							break;
					}
				}
			}
			else if (type == ExecutionFlowType.Read)
			{
				// Set JobOperation Parameter
				Parameters.JobOperation = JobOperation.JobProcessReadToFile;

				if (enabledRegions != null && enabledRegions.Length != 0)
				{
					sQueue.Enqueue(new DriverOperation(DriverOperationType.MemoryReadWorkItem, null, enabledRegions));
				}
				else
				{
					// The throw happens before the post operations are queued, so no queue is
					// returned for a Read with nothing enabled.
					throw new ViperException(ErrorCodes.NoRegionsEnabled,
						"ConstructOperationQueue has been called without a region enabled");
				}
			}

			// Enqueue the Post region operations in the order they are to be processed
			foreach (var operation in PostRegionOperations)
			{
				// Appended for both Program and Read flows. Read therefore also ends with the
				// status and configuration register operations.
				sQueue.Enqueue(new DriverOperation(DriverOperationType.RunSpi, operation, null));
			}

			return sQueue;
		}

		// Validate the algorithm - passed per thread before anything is queued to be executed.
		// Only device state invariant parameters should be checked - setup/environment independent checks.
		public override bool Validate(ref Collection<DriverValidationError> errors)
		{
			// Check for Security Register in MemoryRanges
			CheckForSecurityRegisterData(MemoryRanges);

			// The check above runs first, so OtpDataFlags reflects the current ranges before the
			// operations are validated and the queue runs.
			return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
		}

		// Check if the data being Programmed/Verified has information designated for the OTP Row
		public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
		{
			// Resetting to 0 on each call stops a flag left from an earlier range list from
			// carrying over.
			OtpDataFlags = 0x0;
			foreach (var memRange in currentRange)
			{
				if (memRange.MemoryRegionIndex == 1)
				{
					// Sets bit 3 (0x8) if any range targets region index 1.
					// AlgoGd25B512MECheckSecuritySettings tests this same bit. For example, ranges
					// in regions {0, 1} give 0x08, and ranges only in {0} give 0x00.
					OtpDataFlags |= 0x8;
				}
			}

			Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
		}
	}
}
