/*
 * Applies textbook RSA to text without padding. The string is cut into blocks of up to eight
 * characters; each block's ASCII bytes become a little-endian BigInteger, which is raised to the
 * key exponent modulo n. The results are written as space-separated decimals, and DecryptString
 * reverses this block by block.
 */
using System;
using System.Text;
using System.Numerics;

namespace sybeTro
{
    public class PHP_RSA
    {
        private const int _Max_Block_Size = 8;
        private const int _Min_Block_Size = 1;
        public static int MAXBlockSize { get { return _Max_Block_Size; } }

        /// <summary>
        /// 公鑰金鑰加密
        /// </summary>
        /// <param name="dataStr"></param>
        /// <param name="keyNum"></param>
        /// <param name="nNum"></param>
        /// <param name="blockSize"></param>
        /// <returns></returns>
        public static String EncryptString(String dataStr, BigInteger keyNum, BigInteger nNum, int blockSize)
        {
            // blockSize is clamped to 1..8. With 7, as NetActivation uses, a 30-character message
            // forms five blocks of 7, 7, 7, 7 and 2 characters.
            blockSize = blockSize > _Max_Block_Size ? _Max_Block_Size : blockSize;
            blockSize = blockSize < _Min_Block_Size ? _Min_Block_Size : blockSize;

            int length = dataStr.Length;
            int count = Convert.ToInt32(Math.Ceiling((double)length / blockSize));//計算字串能夠分成多少塊
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                BigInteger x = 0;
                int nextLength = length < blockSize ? length : blockSize;
                byte[] string2Byte = Encoding.ASCII.GetBytes(dataStr.Substring(i * blockSize, nextLength));
                // ASCII bytes are at most 0x7F, so the top byte's sign bit is clear and the number
                // is positive. Each block must be smaller than n for decryption to restore it.
                x = new BigInteger(string2Byte);

                BigInteger z = BigInteger.ModPow(x, keyNum, nNum);
                sb.Append(z.ToString() + " ");
                length -= nextLength;
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// 私鑰金鑰解密
        /// </summary>
        /// <param name="dataStr"></param>
        /// <param name="KeyNum"></param>
        /// <param name="nNum"></param>
        /// <returns></returns>
        public static String DecryptString(String dataStr, BigInteger KeyNum, BigInteger nNum)
        {
            String[] strBlock = dataStr.Split(' ');
            int count = strBlock.Length;

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < count; i++)
            {
                BigInteger y;
                bool t = BigInteger.TryParse(strBlock[i], out y);
                if (!t)
                {
                    // Any block that is not a number returns the whole input unchanged. An empty
                    // string splits into one empty block, so "" comes back as "".
                    return dataStr;
                }
                y = BigInteger.ModPow(y, KeyNum, nNum);
                byte[] string2Byte = y.ToByteArray();
                sb.Append(Encoding.ASCII.GetString(string2Byte));
            }
            return sb.ToString();
        }
    }
}
