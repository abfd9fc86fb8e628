/*
 * Computes a 16-bit CRC over an ASCII string, with polynomial 0x1021 and initial value 0, using a
 * 256-entry table built in the constructor. It also converts bytes and 16-bit words to and from
 * two-digit hex text, with optional byte swapping. The loop variables are instance fields shared
 * by CreateCrcTable and StringCrc, so one instance must not be used by two threads at once.
 */
using System;
using System.Text;

namespace BRIVONOR.UTIL
{
	public class CrcAndConversion
	{
		private int Index;
		private byte Index2;
		private byte Counter;
		private uint Data;
		private ushort Accumulator;

		private uint[] Table = new uint[256];

		public CrcAndConversion()
		{
			CreateCrcTable();
		}

		/// <summary>
		/// Entry n is the CRC of byte n placed in the high byte. Each of the 8 steps shifts left
		/// and XORs 0x1021 when the top bit of Data XOR Accumulator is set. For n = 0 every step
		/// shifts zeros, so Table[0] is 0.
		/// </summary>
		private void CreateCrcTable()
		{
			//initialize table
			for (Index=0; Index<256; Index++) 
			{
				Data = (uint)(Index<<8);
				Accumulator = 0;
				for (Counter = 0x01; Counter <= 8; Counter++) 
				{
					if (((Data^Accumulator)&0x8000)==0) 
					{
						Accumulator = (ushort)(Accumulator<<1);
					} 
					else 
					{
						Accumulator = (ushort)((Accumulator<<1)^0x1021);
					}
					Data <<= 1;
				}
				Table[Index]=Accumulator;
			}
		}

		/// <summary>
		/// Handles the first tamanho bytes with one table lookup each: the index is the
		/// accumulator's high byte XOR the next byte, and the new accumulator is the old one
		/// shifted left 8 XOR that entry. A tamanho larger than the string throws
		/// IndexOutOfRangeException, and non-ASCII characters are hashed as '?'.
		/// </summary>
		public uint StringCrc(string s, int tamanho)
		{
			//	s é a cadeia de entrada para o cálculo do crc
			//	tamanho é o tamanho da cadeia em bytes
			byte[] Msg = Encoding.ASCII.GetBytes(s);
			Accumulator = 0;
			for (Index = 0; Index < tamanho; Index++)
			{
				Index2 = (byte)((Accumulator >> 8) ^ (Msg[Index]));
				Accumulator = (ushort)((Accumulator << 8) ^ ((ushort)Table[Index2]));
			}
			//	bug do c#
			byte[] Acc = new byte[2];
			// The high byte goes into Acc[0], so on a little-endian machine ToUInt16 returns the
			// CRC with its bytes swapped: a CRC of 0x1234 comes back as 0x3412.
			Acc[0]=(byte)((ushort)(Accumulator & 0xff00)>>8);
			Acc[1]=(byte)(Accumulator & 0xff);
			uint j = BitConverter.ToUInt16(Acc,0);
			return j;
		}

		public string ByteToHex(byte fonte)
		{
			string x = String.Format("{0:X2}", fonte);
			return x ;
		}

		public string WordToHex(ushort fonte, bool Inverter)
		{
			//	Inverter, deixa a fonte com o byte menos significativo na frente
			//	do mais significativo, ex: FONTE=AABB, INVERTER: BB AA
			string s ;
			if (Inverter)
			{
				s = ByteToHex((byte)(fonte&255));
				s += ByteToHex((byte)(fonte/256));
			}
			else
			{
				s = ByteToHex((byte)(fonte/256));
				s += ByteToHex((byte)(fonte&255));
			}
			return s ;
		}

		public ushort HexToByteDef(string hex)
		{
			// byte.Parse throws FormatException on characters that are not hex digits.
			byte i = byte.Parse(hex,System.Globalization.NumberStyles.HexNumber) ;
			return i;
		}

		/// <summary>
		/// Reads exactly four hex digits from the start of buf: the first pair into j, the second
		/// into k. With Inverter the second pair becomes the high byte, so "BBAA" gives 0xAABB,
		/// undoing WordToHex with Inverter. A string shorter than four characters throws.
		/// </summary>
		public ushort HexToWordDef(string buf, bool Inverter)
		{
			//	aceita apenas maiusculas/minusculas
			ushort j = HexToByteDef (buf.Substring(0,2)) ;
			ushort k = HexToByteDef (buf.Substring(2,2)) ;
			if (Inverter)
			{
				return (ushort)(k*256+j) ;
			}
			return (ushort)(j*256+k) ;
		}
	}

}
