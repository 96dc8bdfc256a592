// Stand-in for the programmer host's SDK: the SPI command API (AlgoApi) that the drivers call.
// AlgoFpgaApiv04 carries every call to the simulated part (SimulatedFlashPart.cs).
using System;
using System.Text;

namespace AlgoApi
{
    /// <summary>
    /// One SPI command: name, opcode, bus widths, address bytes, address mode, dummy cycles, then
    /// the busy poll tail (status opcode, write-enable opcode, busy mask, busy value, poll mask).
    /// </summary>
    public class SQspiCommandParameters
    {
        public byte Command { get; }
        public uint AddressBytes { get; }
        public uint WriteEnableCommand { get; }

        public SQspiCommandParameters(string name, uint command, uint commandBusWidth = 1, uint addressBusWidth = 1,
            uint dataBusWidth = 1, uint addressBytes = 0, uint addressMode = 0, uint dummyCycles = 0,
            uint statusCommand = 0, uint writeEnableCommand = 0, uint busyMask = 0, uint busyValue = 0,
            uint pollMask = 0)
        {
            Command = (byte)command;
            AddressBytes = addressBytes;
            WriteEnableCommand = writeEnableCommand;
        }
    }

    /// <summary>The outcome of one API call.</summary>
    public class spiApiResponse
    {
        public bool Fail { get; set; }
        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; } = "OK";
        public byte[] ResponseData { get; set; } = new byte[0];
    }

    public enum SpecialData : byte
    {
        StatusRegister = 0x05,
    }

    public enum ChannelCommandTypes : uint
    {
        Write = 1,
    }

    public enum ChannelPhaseModes : uint
    {
        Standard = 1,
    }

    public enum EspiCommand : byte
    {
        ReadStatusRegister1 = 0x05,
        ReadStatusRegister2 = 0x35,
        ReadStatusRegister3 = 0x15,
        WriteStatusRegister3 = 0x11,
        FastReadWithDualOutputBuswidth = 0x3B,
        FastReadWithQuadOutput = 0x6B,
        PageProgramQuadInput = 0x32,
        ReadSecurityRegister = 0x48,
        WriteSecurityRegister = 0x42,
    }

    public enum AddresssSize : byte
    {
        ThreeByte = 3,
    }

    public enum EspiBusWidth : uint
    {
        Quad = 4,
    }

    public enum ClockFrequency
    {
        F12_5M, Fi25mhz, Freq20MHz, Freq24Mhz, Freq30MHz, Freq_60_25, MHz24_0, M_1, _48_MHz, _50M, _60Mhz, _9MHz,
    }

    public enum VoltageLevel
    {
        IoVoltage_3_30, V1_8, V3_3, V3_30, Vdd_3p3V, Volt1_2, Volt1_8, Volt_3_3, Voltage33, Voltage3p3Volts, _1_80_Volts, _3p3V,
    }

    public interface IAlgoApi
    {
        spiApiResponse WriteRegister(SQspiCommandParameters command, byte value, uint count);
        spiApiResponse ReadSpecialData(byte dataType, uint count, uint timeoutMs, uint address);
        string CreateStringFromBuffer(string prefix, byte[] buffer);
    }

    public interface IAlgoFpgaV04 : IAlgoApi
    {
        spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint lengthBytes, uint count, out byte[] data);
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data, bool writeEnable, bool waitReady);
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data);
        spiApiResponse EraseDevice(SQspiCommandParameters command, uint count, uint size, uint address, uint sectorLength);
        spiApiResponse EndVerifyData(uint timeoutMs);
        void ResetCommandInterface();
    }

    /// <summary>
    /// The V04 programmer API over the simulated part: each call becomes the SPI commands that the
    /// programmer would send (write enable first where asked, the command, then the busy poll,
    /// which the part always answers as done).
    /// </summary>
    public class AlgoFpgaApiv04 : IAlgoFpgaV04
    {
        private spiApiResponse _lastVerify = new spiApiResponse();

        public SimulatedFlashPart Part { get; }

        public AlgoFpgaApiv04(SimulatedFlashPart part)
        {
            Part = part;
        }

        public spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint lengthBytes, uint count, out byte[] data)
        {
            string error = Part.Read(command.Command, command.AddressBytes, address, (int)count, out data);
            return Response(error, data);
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data, bool writeEnable, bool waitReady)
        {
            if (writeEnable && command.WriteEnableCommand != 0)
                Part.Write((byte)command.WriteEnableCommand, 0, 0, new byte[0]);
            spiApiResponse response = Response(Part.Write(command.Command, command.AddressBytes, address, data ?? new byte[0]), null);
            _lastVerify = response;
            return response;
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data)
        {
            return WriteCmdFifoData(command, address, data, true, true);
        }

        public spiApiResponse WriteRegister(SQspiCommandParameters command, byte value, uint count)
        {
            return WriteCmdFifoData(command, 0, new[] { value }, true, true);
        }

        public spiApiResponse ReadSpecialData(byte dataType, uint count, uint timeoutMs, uint address)
        {
            string error = Part.Read(dataType, 0, address, (int)count, out byte[] data);
            return Response(error, data);
        }

        /// <summary>Erases count units of size bytes from address on, each after a write enable.</summary>
        public spiApiResponse EraseDevice(SQspiCommandParameters command, uint count, uint size, uint address, uint sectorLength)
        {
            _lastVerify = new spiApiResponse();
            for (uint i = 0; i < count && !_lastVerify.Fail; i++)
            {
                if (command.WriteEnableCommand != 0)
                    Part.Write((byte)command.WriteEnableCommand, 0, 0, new byte[0]);
                _lastVerify = Response(Part.Erase(command.Command, command.AddressBytes, address + i * size, size), null);
            }
            return _lastVerify;
        }

        /// <summary>The outcome of the last erase or write; the part is never left busy.</summary>
        public spiApiResponse EndVerifyData(uint timeoutMs)
        {
            spiApiResponse response = _lastVerify;
            _lastVerify = new spiApiResponse();
            return response;
        }

        public void ResetCommandInterface()
        {
            _lastVerify = new spiApiResponse();
        }

        public string CreateStringFromBuffer(string prefix, byte[] buffer)
        {
            var text = new StringBuilder(prefix);
            foreach (byte b in buffer ?? new byte[0])
                text.Append($"{b:X2} ");
            return text.ToString();
        }

        private static spiApiResponse Response(string error, byte[] data)
        {
            return new spiApiResponse
            {
                Fail = error != null,
                ResponseValue = error != null ? 1u : 0u,
                ResponseString = error ?? "OK",
                ResponseData = data ?? new byte[0],
            };
        }
    }
}
