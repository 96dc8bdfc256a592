/*
 * Runs before any region work. It reads status register 2 and stops with a VerifyFail when the
 * data to program targets the security register, shown by bit 3 of OtpDataFlags, while the
 * device's lock bit is already set. It then reads the nonvolatile configuration register and sends
 * a Global Block/Sector Unlock if bit 2 reads 0. The check reads OtpDataFlags through the shared
 * settings object's Ref, which the algorithm's Validate sets.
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
	[Serializable]
	public class AlgoGd25B512MECheckSecuritySettings : IRun
	{
		private bool _enabled = true;
		private IAlgoFpgaV04 _apiV04;
		private AlgoGd25AlgorithmSettings _parms;
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		
		public bool Optional => false;
		
		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				_enabled = value;
			}
		}
		
		public string Name
		{
			get
			{
				return "GigaDevice GD25B512ME Check Security Settings";
			}
		}
		
		public bool ModifiesDevice
		{
			get
			{
				return true;
			}
		}
		
		public bool RunSerial
		{
			get
			{
				return false;
			}
		}
		
		public AlgoGd25B512MECheckSecuritySettings(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms)
		{
			_apiV04 = apiV04;
			_parms = parms;
		}
		
		public void Run()
		{
			byte value = _parms.Ref.OtpDataFlags;
			
			// Check if security register is locked. If so vilation out
			SQspiCommandParameters cmdParmsSecurity = new SQspiCommandParameters
			("Read Status Register 2", 0x35, 1, 1, 1, 0x0, 0x0, 0x0);
			
			_apiV04.ReadDataFifo(cmdParmsSecurity, 0, 1, 1, out byte[] securityReg);
			
			// The same bit 3 mask is used for both values. In the status register 2 byte, bit 3 is
			// overall bit 11, the lock bit shown in the footnotes.
			const byte lockBitMask = (byte)(1 << 3);
			
			// Standardizing to LB (bit:11) OTP Locker
			if ((value & lockBitMask) != 0 && (securityReg[0] & lockBitMask) != 0)
			{
				// The throw needs both bits set. A locked register with no security register data
				// passes, and so does security register data with the register unlocked.
				throw new ViperException(ErrorCodes.VerifyFail, String.Format("The Security Register is already protected - " +
					"Programming enabled Security Register: 0x{0:X2} - LB (Bit 11):0x{1:X2} ", value, securityReg[0]));
			}
			
			// Check if SPI protect non-volatile configuration register Enable or not? WPS is 1 or 0?
			SQspiCommandParameters cmdParamsNonVolatileCfg = new SQspiCommandParameters("Read Nonvolatile Configuration Register",
				0xB5, 1, 1, 1, 4, 0x0, 8);
			_apiV04.ReadDataFifo(cmdParamsNonVolatileCfg, 4, 1, 1, out byte[] protectCfg);
			
			// If equal 0, means in protect mode , while 1 means unprotected mode
			if (((protectCfg[0] & (1 << 2)) == 0x0))
			{
				// Only a 0 in bit 2 leads to the unlock. A 1 leaves the device untouched.
				Logger.Info("WPS Protection is Enabled, Performing Global Unlock");
				
				// if WPS is 0, do a global unlock
				SQspiCommandParameters cmdParamsGlobalUnlock = new SQspiCommandParameters
				("Global Block/Sector Unlock", 0x98, 1, 1, 1, 0x0, 0x0, 0, 5, 6, 0xFE, 0x0, 0xFF);
			
				// The command is sent with an empty data buffer, so only the opcode goes out.
				_apiV04.WriteCmdFifoData(cmdParamsGlobalUnlock, 0, new byte[] { }, false, false);
			}
		}
		
		/// <summary>
		/// Adds nothing to errors and always returns false. Test below does the same.
		/// </summary>
		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}
		
		public virtual bool Test(Collection<DriverValidationError> errors)
		{
			return false;
		}
		
		public byte[] GetData(byte[] dat)
		{
			return null;
		}
		
		public byte[] PutData(byte[] dat)
		{
			return null;
		}
		
		public string Get(string msg)
		{
			return null;
		}
		
		public string Put(string cmd)
		{
			return null;
		}
	}
}
