/*
 * Packs digit strings into BCD bytes and unpacks them, computes an XOR check byte, masks 16- and
 * 19-character strings, and writes bytes as lowercase hex. Every StringToBCD overload ends in the
 * offset form, which ORs nibbles into a buffer; the others only size or right-align that buffer.
 * Decoding counts nibbles, not bytes, and padLeft decides whether an odd count starts in the low
 * nibble.
 */
namespace Infrastructure
{
	using System;
	using System.Xml.Schema;
	using System.Xml.XPath;
	using System.Xml.Xsl;
	using System.Text;
	using System.Net.Sockets;


	public static class Utility 
	{
		/// <summary>
		/// XORs every byte together; an empty array yields 0.
		/// </summary>
		public static byte GetLRC(byte[] input)
		{
			byte lrc = 0 ;

			int inputLen = 0 ;
			int inputOffset = 0 ;

			inputLen = input.Length ;

			while(inputLen > 0)
			{
				lrc ^= input[inputOffset++] ;
				--inputLen ;
			}
			return lrc ;
		}



		/// <summary>
		/// Only '0'-'9' and uppercase 'A'-'F' are accepted, so lowercase hex throws.
		/// </summary>
		public static byte GetDigit(byte b)
		{
			if( b>=0x30 && b<=0x39 )
				return (byte)(b-0x30) ;
			if(b>='A' && b<='F')
				return (byte)(10+b-0x41) ;
			
			throw new Exception("Invalid Hex String") ;
		}

		public static byte[] StringToBCD(string s, bool padLeft) 
		{
			int l = s.Length ;
			byte[] bcd = new byte[(l+1)>>1] ;
			return StringToBCD(s, padLeft, bcd, 0) ;
		}

		/// <summary>
		/// Right-aligns the packed digits in outputLen bytes behind leading zero bytes, e.g. "123"
		/// with padLeft and outputLen 3 gives 00 01 23; a too-small outputLen is raised to fit.
		/// </summary>
		public static byte[] StringToBCD(string s, bool padLeft, int outputLen) 
		{
			int l = s.Length ;
			if((l+1)>>1 > outputLen)
				outputLen = (l+1)>>1 ;
			byte[] bcd = new byte[(l+1)>>1] ;
			byte[] bcd2 = new byte[outputLen] ;
			bcd = StringToBCD(s, padLeft, bcd, 0) ;
			Array.Copy(bcd, 0, bcd2, outputLen - bcd.Length, bcd.Length) ;
			return bcd2 ;
		}

		public static byte[] StringToBCD(string s, bool padLeft, byte[] d, int offset) 
		{

			int l = s.Length ;
			// With an odd length and padLeft, j skips the first high nibble: "123" gives 01 23,
			// without padLeft 12 30. Bytes are ORed, so the target range must start zeroed.
			int j = ((l & 1) == 1 && padLeft) ? 1 : 0 ;

			for(int i = j; i < (l+j); i++) 
			{
				d[offset + (i>>1)] |= (byte)( GetDigit((byte)(s[i-j])) << ((i & 1) == 1 ? 0 : 4)) ;
			}
			return d ;
		}

		public static byte[] StringToBCD2(string s, bool padLeft, byte[] d, int offset) 
		{

			int l = s.Length ;
			int j = ((l & 1) == 1 && padLeft) ? 1 : 0 ;

			for(int i = j; i < (l+j); i++) 
			{
				int o = offset + (i>>1) ;
				byte b = d[o], c ;
				byte b2 = GetDigit((byte)(s[i-j])) ;
				if((i & 1) == 1)
					c = b2 ;
				else
					c = (byte)(b2 << 4) ;
				d[ o ] = (byte)( b | c ) ;
			}
			return d ;
		}

		public static string BCDToString(byte[] b, int offset, int len, bool padLeft) 
		{
			
			StringBuilder s = new StringBuilder(len) ;
			int j = ((len & 1) == 1 && padLeft) ? 1 : 0 ; 
			int rs ;
			char c ;
			for(int i = j; i < (len+j); i++) 
			{
				// Nibbles above 9 come out as the ASCII characters after '9', e.g. 0xD becomes
				// '='.
				rs = (((i & 1) == 1) ? 0 : 4) ; 
				c = (char)(((b[ offset + (i>>1) ] >> rs) & 0x0f) + '0') ;
				if(c=='d')
					c = '=' ;
				s.Append(char.ToUpper(c)) ;
			}

			return s.ToString() ;
		}
		
		public static string BCDToString2(byte[] b, int offset, int len, bool padLeft) 
		{
			
			StringBuilder s = new StringBuilder(len) ;
			int j = ((len & 1) == 1 && padLeft) ? 1 : 0 ; 


			int rs ;
			char c ;
			for(int i = j; i < (len+j); i++) 
			{
				rs = (((i & 1) == 1) ? 0 : 4) ; 
				c = (char)(((b[ offset + (i>>1) ] >> rs) & 0x0f) + '0') ;
				s.Append(char.ToUpper(c)) ;
			}

			return s.ToString() ;
		}

		public static string GetMasked(this string pan)
		{
			if(pan.Length == 16)
				return		pan.Substring(0,6) 
					+ "-**-" 
					+ pan.Substring(pan.Length - 4, 4) ;
			
			// When a 19-character value ends in "000", the four characters before those zeros are
			// shown instead of the last four.
			if(pan.Length == 19)
				if(pan.Substring(16,3) != "000")
					return 
							pan.Substring(0,6) 
						+ "-**-" 
						+ pan.Substring(pan.Length - 4, 4) ;
				else
					return		pan.Substring(0,6) 
						+ "-**-" 
						+ pan.Substring(pan.Length - 7, 4) ;

			return pan ;
		}

		public static string hexString(this byte[] b)
		{
			StringBuilder s = new StringBuilder(b.Length*2) ;
			char hi,lo ;
			for(int i = 0;i<b.Length; i++)
			{
				hi = (char)((b[i] >> 4 & 0x0f) + '0') ;
				lo = (char)((b[i] & 0x0f) + '0') ;
				// Adding 7 moves ':' onto 'A', so values 10-15 become letters before lowercasing;
				// 0xAB gives "ab".
				hi = (hi <= '9') ? hi : (char)(hi - 57 + 65 - 1) ;
				lo = (lo <= '9') ? lo : (char)(lo - 57 + 65 - 1) ;
				s.Append(char.ToLower(hi)) ;
				s.Append(char.ToLower(lo)) ;
			}
			return s.ToString() ;
		}
	}
}
