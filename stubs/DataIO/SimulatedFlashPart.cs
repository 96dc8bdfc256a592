// Stand-in for the part and the programmer hardware: a plain model of a GD25 SPI NOR flash that
// answers, from its own state, the SPI commands that the drivers send.
using System;
using System.Collections.Generic;

namespace AlgoApi
{
    public class SimulatedFlashPart
    {
        private const int BlockSize = 0x1000;
        private const byte AddressModeBit = 0x01;   // status register 2 bit 0: 4-byte address mode
        private const byte WriteEnableBit = 0x02;   // status register 1 bit 1: WEL

        private readonly byte[] _jedecId;
        private readonly byte[] _uniqueId;
        private readonly Dictionary<long, byte[]> _array = new Dictionary<long, byte[]>();
        private readonly Dictionary<long, byte[]> _securityRegisters = new Dictionary<long, byte[]>();
        private readonly byte[] _volatileConfig = new byte[7];
        private byte _status1;
        private byte _status2;
        private bool _resetEnabled;
        private bool _blocksLocked;
        private bool _powered = true;

        /// <summary>Bytes in the main array.</summary>
        public long ArraySize { get; }

        /// <summary>Status register 2 bits that, once set, stay set: the security register lock bits.</summary>
        private const byte LockBits = 0x3C;

        /// <summary>The status register 2 lock bit of the security register in each 4 KB slot from address 0.</summary>
        private static readonly byte[] SecurityRegisterLockBits = { 0x04, 0x08, 0x10, 0x20 };

        /// <summary>Non-volatile configuration register, addresses 1 to 7. Address 2 bit 0 locks the security registers; address 4 bit 2 clear turns on WPS.</summary>
        public byte[] NonVolatileConfig { get; } = { 0xFF, 0xFE, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        public byte StatusRegister1
        {
            get => _status1;
            set => _status1 = (byte)(value & ~(WriteEnableBit | 0x01));
        }

        public byte StatusRegister2
        {
            get => _status2;
            set => _status2 = (byte)((value & ~AddressModeBit) | (_status2 & LockBits) | (_status2 & AddressModeBit));
        }

        public byte StatusRegister3 { get; set; }

        public bool FourByteAddressMode
        {
            get => (_status2 & AddressModeBit) != 0;
            private set => _status2 = (byte)(value ? _status2 | AddressModeBit : _status2 & ~AddressModeBit);
        }

        public SimulatedFlashPart(byte[] jedecId, byte[] uniqueId, long arraySize)
        {
            _jedecId = jedecId;
            _uniqueId = uniqueId;
            ArraySize = arraySize;
            PowerUp();
        }

        /// <summary>Power on: the volatile state comes from the non-volatile state.</summary>
        public void PowerUp()
        {
            _powered = true;
            Reset();
        }

        public void PowerDown()
        {
            _powered = false;
        }

        public string Read(byte opcode, uint addressBytes, uint address, int count, out byte[] data)
        {
            data = new byte[count];
            if (!_powered)
                return "Part not powered";
            long at = Address(addressBytes, address);
            switch (opcode)
            {
                case 0x9F:
                    for (int i = 0; i < count; i++)
                        data[i] = i < _jedecId.Length ? _jedecId[i] : (byte)0xFF;
                    break;
                case 0x4B:
                    for (int i = 0; i < count; i++)
                        data[i] = _uniqueId[i % _uniqueId.Length];
                    break;
                case 0x05: Fill(data, _status1); break;
                case 0x35: Fill(data, _status2); break;
                case 0x15: Fill(data, StatusRegister3); break;
                case 0x70: Fill(data, (byte)(FourByteAddressMode ? 0x01 : 0x00)); break;
                case 0x85:
                case 0xB5:
                    if (address < 1 || address > _volatileConfig.Length)
                        return $"No configuration register at address {address}";
                    Fill(data, opcode == 0x85 ? _volatileConfig[address - 1] : NonVolatileConfig[address - 1]);
                    break;
                case 0x03:
                case 0x0B:
                case 0x0C:
                case 0x3B:
                case 0x3C:
                case 0x6B:
                case 0x6C:
                    // A read that would run past the end of the array gives an error in this stub,
                    // unlike a GD25 part, where the address rolls over to 0 and the read goes on.
                    if (at + count > ArraySize)
                        return $"Read past the end of the array at 0x{at:X}";
                    Copy(_array, at, data);
                    break;
                case 0x48:
                    Copy(_securityRegisters, at, data);
                    break;
                default:
                    return $"Unknown read opcode 0x{opcode:X2}";
            }
            return null;
        }

        public string Write(byte opcode, uint addressBytes, uint address, byte[] data)
        {
            if (!_powered)
                return "Part not powered";
            long at = Address(addressBytes, address);
            bool enabled = (_status1 & WriteEnableBit) != 0;
            if (opcode != 0x66)
                _resetEnabled = false;
            switch (opcode)
            {
                case 0x06:
                    _status1 |= WriteEnableBit;
                    return null;
                case 0x66:
                    _resetEnabled = true;
                    return null;
                case 0x99:
                    if (!_resetEnabled)
                        return "Reset without enable reset";
                    Reset();
                    return null;
                case 0xB7:
                    FourByteAddressMode = true;
                    return null;
                case 0xE9:
                    FourByteAddressMode = false;
                    return null;
                case 0x98:
                    _blocksLocked = false;
                    return null;
            }
            if (!enabled)
                return $"Write enable not set for opcode 0x{opcode:X2}";
            _status1 &= unchecked((byte)~WriteEnableBit);
            switch (opcode)
            {
                case 0x01:
                    if (data.Length > 0) StatusRegister1 = data[0];
                    if (data.Length > 1) StatusRegister2 = data[1];
                    return null;
                case 0x31:
                    StatusRegister2 = data[0];
                    return null;
                case 0x11:
                    StatusRegister3 = data[0];
                    return null;
                case 0x81:
                case 0xB1:
                    if (address < 1 || address > _volatileConfig.Length)
                        return $"No configuration register at address {address}";
                    if (opcode == 0x81)
                        _volatileConfig[address - 1] = data[0];
                    else
                        NonVolatileConfig[address - 1] = address == 2 ? (byte)(data[0] | (NonVolatileConfig[1] & 0x01)) : data[0];
                    return null;
                // A program command whose data runs past the end of a page carries on into the
                // next addresses in this stub, unlike a GD25 part, where the address wraps to the
                // start of the same page.
                case 0x02:
                case 0x32:
                case 0x34:
                    if (_blocksLocked)
                        return $"Program refused at 0x{at:X}: blocks locked (WPS)";
                    if (at + data.Length > ArraySize)
                        return $"Program past the end of the array at 0x{at:X}";
                    Program(_array, at, data);
                    return null;
                case 0x42:
                    // A locked security register ignores the command and reports nothing.
                    if (!SecurityRegisterLocked(at))
                        Program(_securityRegisters, at, data);
                    return null;
                default:
                    return $"Unknown write opcode 0x{opcode:X2}";
            }
        }

        public string Erase(byte opcode, uint addressBytes, uint address, uint size)
        {
            if (!_powered)
                return "Part not powered";
            long at = Address(addressBytes, address);
            if ((_status1 & WriteEnableBit) == 0)
                return $"Write enable not set for erase at 0x{at:X}";
            _status1 &= unchecked((byte)~WriteEnableBit);
            switch (opcode)
            {
                // These block erases clear exactly size bytes from the given address in this stub,
                // unlike a GD25 part, where 0xD8 and 0xDC erase the whole aligned 64 KB block that
                // holds the address.
                case 0xD8:
                case 0xDC:
                    if (_blocksLocked)
                        return $"Erase refused at 0x{at:X}: blocks locked (WPS)";
                    if (at + size > ArraySize)
                        return $"Erase past the end of the array at 0x{at:X}";
                    Clear(_array, at, size);
                    return null;
                case 0x44:
                    if (!SecurityRegisterLocked(at))
                        Clear(_securityRegisters, at, size);
                    return null;
                default:
                    return $"Unknown erase opcode 0x{opcode:X2}";
            }
        }

        private void Reset()
        {
            Array.Copy(NonVolatileConfig, _volatileConfig, _volatileConfig.Length);
            FourByteAddressMode = (NonVolatileConfig[4] & 0x01) == 0;
            _blocksLocked = (NonVolatileConfig[3] & 0x04) == 0;
            _status1 &= unchecked((byte)~WriteEnableBit);
            _resetEnabled = false;
        }

        private bool SecurityRegisterLocked(long address)
        {
            long slot = address / BlockSize;
            bool lockBit = slot < SecurityRegisterLockBits.Length && (_status2 & SecurityRegisterLockBits[slot]) != 0;
            return lockBit || (NonVolatileConfig[1] & 0x01) != 0;
        }

        /// <summary>A command with three address bytes reaches only the low 16 MB while the part is in 3-byte mode.</summary>
        private long Address(uint addressBytes, uint address)
        {
            return addressBytes >= 4 || FourByteAddressMode ? address : address & 0xFFFFFF;
        }

        private static void Fill(byte[] data, byte value)
        {
            Array.Fill(data, value);
        }

        private static void Copy(Dictionary<long, byte[]> memory, long address, byte[] data)
        {
            for (int i = 0; i < data.Length;)
            {
                long at = address + i;
                int offset = (int)(at % BlockSize);
                int length = Math.Min(BlockSize - offset, data.Length - i);
                if (memory.TryGetValue(at / BlockSize, out byte[] block))
                    Array.Copy(block, offset, data, i, length);
                else
                    Array.Fill(data, (byte)0xFF, i, length);
                i += length;
            }
        }

        /// <summary>Programming only clears bits.</summary>
        private static void Program(Dictionary<long, byte[]> memory, long address, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                long at = address + i;
                if (!memory.TryGetValue(at / BlockSize, out byte[] block))
                {
                    block = new byte[BlockSize];
                    Array.Fill(block, (byte)0xFF);
                    memory[at / BlockSize] = block;
                }
                block[at % BlockSize] &= data[i];
            }
        }

        private static void Clear(Dictionary<long, byte[]> memory, long address, uint size)
        {
            for (long at = address; at < address + size;)
            {
                long index = at / BlockSize;
                int offset = (int)(at % BlockSize);
                int length = (int)Math.Min(BlockSize - offset, address + size - at);
                if (offset == 0 && length == BlockSize)
                    memory.Remove(index);
                else if (memory.TryGetValue(index, out byte[] block))
                    Array.Fill(block, (byte)0xFF, offset, length);
                at += length;
            }
        }
    }
}
