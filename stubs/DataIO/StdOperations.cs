// Stand-in for the programmer host's SDK: the standard operations (AlgoDioBase.StdOperations) and
// FlashOperationCrc32, the memory region that blank-checks, programs, verifies, reads and CRCs
// its pages through the API.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDioBase.StdOperations
{
    /// <summary>The members that every standard operation shares.</summary>
    public abstract class StdOperation : IRun
    {
        protected readonly IAlgoFpgaV04 Api;
        protected readonly StdSpiAlgorithmSettings Settings;

        protected StdOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings settings)
        {
            Api = api;
            Settings = settings;
        }

        public abstract string Name { get; }
        public abstract void Run();
        public bool Validate(Collection<DriverValidationError> errors) => false;
    }

    /// <summary>Reads the JEDEC ID (0x9F) and fails the job unless it equals ChipId.</summary>
    public class IdCheckOperation : StdOperation
    {
        public IdCheckOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings settings) : base(api, settings)
        {
        }

        public override string Name => "ID Check";

        public override void Run()
        {
            var response = Api.ReadDataFifo(new SQspiCommandParameters("Read ID", 0x9F), 0, 1, (uint)Settings.ChipId.Length, out byte[] id);
            if (response.Fail || !id.SequenceEqual(Settings.ChipId))
                throw new ViperException(ErrorCodes.DeviceIdError, Api.CreateStringFromBuffer("Device ID Error - Expected: ", Settings.ChipId)
                    + Api.CreateStringFromBuffer("- From Chip: ", id) + response.ResponseString);
        }
    }

    /// <summary>Powers the part up; it starts from its non-volatile state.</summary>
    public class PowerUpOperation : StdOperation
    {
        public PowerUpOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings settings) : base(api, settings)
        {
        }

        public override string Name => "Power Up";

        public override void Run() => ((AlgoFpgaApiv04)Api).Part.PowerUp();
    }

    public class PowerDownOperation : StdOperation
    {
        public PowerDownOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings settings) : base(api, settings)
        {
        }

        public override string Name => "Power Down";

        public override void Run() => ((AlgoFpgaApiv04)Api).Part.PowerDown();
    }

    /// <summary>
    /// A memory region of NumberOfPages pages from BaseAddress on. The first read command
    /// blank-checks, the last one reads back; the program command writes the data page by page.
    /// </summary>
    public class FlashOperationCrc32
    {
        private const int ReadChunk = 0x10000;

        private readonly IAlgoFpgaV04 _api;
        private readonly StdSpiAlgorithmSettings _settings;
        private readonly SQspiCommandParameters _blankCheckCommand;
        private readonly SQspiCommandParameters _readCommand;
        private readonly SQspiCommandParameters _programCommand;

        public string Name { get; }
        public long NumberOfPages { get; }

        /// <summary>The byte address of the region's first page on the part.</summary>
        public long BaseAddress { get; protected set; }

        public long Size => NumberOfPages * _settings.PageSize;

        public FlashOperationCrc32(string name, long numberOfPages, IDictionary<string, string> properties, IAlgoFpgaV04 api,
            StdSpiAlgorithmSettings settings, SQspiCommandParameters readCommand, SQspiCommandParameters programCommand)
            : this(name, numberOfPages, properties, api, settings, readCommand, readCommand, programCommand)
        {
        }

        public FlashOperationCrc32(string name, long numberOfPages, IDictionary<string, string> properties, IAlgoFpgaV04 api,
            StdSpiAlgorithmSettings settings, SQspiCommandParameters readCommand, SQspiCommandParameters fastReadCommand,
            SQspiCommandParameters programCommand)
        {
            Name = name;
            NumberOfPages = numberOfPages;
            _api = api;
            _settings = settings;
            _blankCheckCommand = readCommand;
            _readCommand = fastReadCommand;
            _programCommand = programCommand;
        }

        /// <summary>Fails unless every byte of the region is in the blank state.</summary>
        public void BlankCheck()
        {
            for (long offset = 0; offset < Size; offset += ReadChunk)
            {
                byte[] data = ReadPart(_blankCheckCommand, offset, (int)Math.Min(ReadChunk, Size - offset));
                int first = data.AsSpan().IndexOfAnyExcept(_settings.BlankState);
                if (first >= 0)
                    throw new ViperException(ErrorCodes.EraseFail,
                        $"{Name} is not blank at 0x{BaseAddress + offset + first:X}: 0x{data[first]:X2}");
            }
        }

        /// <summary>Programs the range's data, one page (or part of one) a command.</summary>
        public void Program(MemoryRange range)
        {
            CheckInside(range);
            for (long done = 0; done < range.Data.Length;)
            {
                long at = BaseAddress + range.StartAddress + done;
                int length = (int)Math.Min(_settings.PageSize - at % _settings.PageSize, range.Data.Length - done);
                byte[] page = new byte[length];
                Array.Copy(range.Data, done, page, 0, length);
                var response = _api.WriteCmdFifoData(_programCommand, (uint)at, page, true, true);
                if (response.Fail)
                    throw new ViperException(ErrorCodes.FlashOperationFailure, $"{Name} program failed at 0x{at:X}: {response.ResponseString}");
                _settings.ProgrammedBytes += length;
                done += length;
            }
        }

        /// <summary>Fails at the first byte that differs from the range's data.</summary>
        public void Verify(MemoryRange range)
        {
            byte[] read = Read(range);
            for (int i = 0; i < read.Length; i++)
            {
                if (read[i] != range.Data[i])
                    throw new ViperException(ErrorCodes.VerifyFail,
                        $"{Name} verify failed at 0x{BaseAddress + range.StartAddress + i:X} - Expected: 0x{range.Data[i]:X2} - Actual: 0x{read[i]:X2}");
            }
        }

        /// <summary>Reads back as many bytes as the range holds, from where it starts.</summary>
        public byte[] Read(MemoryRange range)
        {
            CheckInside(range);
            byte[] result = new byte[range.Data.Length];
            for (int done = 0; done < result.Length; done += ReadChunk)
            {
                byte[] data = ReadPart(_readCommand, range.StartAddress + done, Math.Min(ReadChunk, result.Length - done));
                Array.Copy(data, 0, result, done, data.Length);
            }
            return result;
        }

        /// <summary>The CRC-32 of the part's bytes under the range; fails when it is not the data's.</summary>
        public uint CheckCrc(MemoryRange range)
        {
            uint expected = Crc32(range.Data);
            uint actual = Crc32(Read(range));
            if (actual != expected)
                throw new ViperException(ErrorCodes.VerifyDataFail, $"{Name} CRC-32 0x{actual:X8} is not the data's 0x{expected:X8}");
            return actual;
        }

        public static uint Crc32(byte[] data)
        {
            return System.IO.Hashing.Crc32.HashToUInt32(data);
        }

        private byte[] ReadPart(SQspiCommandParameters command, long offset, int length)
        {
            var response = _api.ReadDataFifo(command, (uint)(BaseAddress + offset), 1, (uint)length, out byte[] data);
            if (response.Fail)
                throw new ViperException(ErrorCodes.ReadFailure, $"{Name} read failed at 0x{BaseAddress + offset:X}: {response.ResponseString}");
            return data;
        }

        private void CheckInside(MemoryRange range)
        {
            if (range.StartAddress < 0 || range.StartAddress + range.Data.Length > Size)
                throw new ViperException(ErrorCodes.InvalidArguments,
                    $"{range.Data.Length} bytes at 0x{range.StartAddress:X} do not fit {Name} (0x{Size:X} bytes)");
        }
    }

    /// <summary>CollectDeviceInfo's unique-id part: {"UniqueId":...}.</summary>
    public class DeviceSpecificDataSerialized<T>
    {
        public T UniqueId { get; }

        public DeviceSpecificDataSerialized(T uniqueId)
        {
            UniqueId = uniqueId;
        }
    }

    /// <summary>CollectDeviceInfo's whole record: {"UniqueId":...,"DeviceStats":...}.</summary>
    public class DeviceSpecificDataSerialized<T1, T2>
    {
        public T1 UniqueId { get; }
        public T2 DeviceStats { get; }

        public DeviceSpecificDataSerialized(T1 uniqueId, T2 deviceStats)
        {
            UniqueId = uniqueId;
            DeviceStats = deviceStats;
        }
    }

    /// <summary>The device statistics, none for these parts: {}.</summary>
    public class StdDeviceDataSerialized
    {
    }
}
