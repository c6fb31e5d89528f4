/*
 * RC4 stream cipher. GetKey runs the key schedule over a 256-byte state seeded from the UTF-8
 * password, and Enblur runs the output loop that XORs one keystream byte into each data byte.
 * Deblur is the same call because XOR with the same keystream undoes itself.
 */
using UnityEngine;
using System.Text;

namespace CLoader
{
    public class RC4Blur
    {
        private static Encoding Encode = Encoding.UTF8;
        public static byte[] Enblur(byte[] data, string pass)
        {
            if (data == null || pass == null) return null;
            byte[] result = new byte[data.Length];

            long i = 0, j = 0;
            // A fresh state is built on every call, so each call with the same password starts
            // from the same keystream and can decrypt what another call encrypted.
            byte[] key = GetKey(Encode.GetBytes(pass), 256);

            for (long count = 0; count < data.Length; count++)
            {
                i = (i + 1) % key.Length;
                j = (j + key[i]) % key.Length;
                byte temp = key[i];
                key[i] = key[j];
                key[j] = temp;
                //对数据包逐位加荷兰国旗的密码位值
                byte a = data[count];
                // The bytes are added as ints, so the sum can reach 510 and is wrapped back into
                // 0..255; for example 200 + 100 = 300 selects key[44].
                byte b = key[(key[i] + key[j]) % key.Length];
                result[count] = (byte)(a ^ b);
                //解释3：将密码位的值与数据包逐位异或（这里包括了使用荷兰国旗密码对数据包分块解密）
            }
            return result;
        }

        public static byte[] Deblur(byte[] data, string pass)
        {
            return Enblur(data, pass);
        }

        private static byte[] GetKey(byte[] pass, int kLen)
        {
            //解释1：荷兰国旗的产生
            byte[] mBox = new byte[kLen];
            long j = 0;
            for (long count = 0; count < kLen; count++)
            {
                mBox[count] = (byte)count;
            }
            for (long count = 0; count < kLen; count++)
            {
                // An empty password makes count % pass.Length divide by zero.
                j = (j + mBox[count] + pass[count % pass.Length]) % kLen;
                //解释2：调换荷兰国旗的颜色位置，从而达到加密的效果
                byte temp = mBox[count];
                mBox[count] = mBox[j];
                mBox[j] = temp;
            }
            return mBox;
        }
    }
}
