/*
 * Holds a DES key and IV as strings and rejects any value that is not exactly eight characters,
 * the byte size DES needs once the string becomes ASCII bytes.
 */
using System;

namespace sybeTro
{
    /// <summary>
    /// DES 金鑰與初始向量
    /// </summary>
    public struct DESFeature
    {
        private string _Key;
        private string _Iv;

        public string Key
        {
            get
            {
                return _Key;
            }
            set
            {
                // The setters and the constructor apply the same length check and throw
                // ApplicationException on a mismatch. A default-constructed struct still has null
                // fields.
                if (value.Length == 8)
                {
                    _Key = value;
                }
                else
                {
                    throw new ApplicationException("指定金鑰的位元數錯誤");
                }
            }
        }

        public string Iv
        {
            get
            {
                return _Iv;
            }
            set
            {
                if (value.Length == 8)
                {
                    _Iv = value;
                }
                else
                {
                    throw new ApplicationException("指定金鑰的位元數錯誤");
                }
            }
        }

        public DESFeature(string key, string iv)
        {
            if (key.Length == 8)
            {
                _Key = key;
            }
            else
            {
                throw new ApplicationException("指定金鑰的位元數錯誤");
            }

            if (iv.Length == 8)
            {
                _Iv = iv;
            }
            else
            {
                throw new ApplicationException("指定金鑰的位元數錯誤");
            }
        }
    }
}
