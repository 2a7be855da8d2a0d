/*
 * Builds a signature string: the current Unix time and fixed fields are joined in key order,
 * MD5-hashed, hex-encoded, printed and returned.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace JalleDor
{
    class IniFile
    {
        public static string Hash()
        {
            DateTimeOffset startTime = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
            // TotalSeconds is fractional; the int cast below truncates it, e.g. 1700000000.9
            // becomes 1700000000.
            double timeSinceStart = (DateTimeOffset.Now - startTime).TotalSeconds;
            // SortedDictionary orders keys, so values join as apiKey, apiSecret, symbol,
            // timestamp, type regardless of insertion order.
            SortedDictionary<string, string> sorted_map = new SortedDictionary<string, string>()
 {
  {"type", "kline_1m"},

 {"symbol", "usdt_btc"},

 {"timestamp", ((int)timeSinceStart).ToString()},

 {"apiKey", "YOUR_APIKEY"},

 {"apiSecret", "YOUR_APISECRET"}

 };

            // Values join with no separator, so their boundaries are unmarked in the hashed text.
            String signature_data = string.Join("", sorted_map.Values);

            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            md5.ComputeHash(Encoding.UTF8.GetBytes(signature_data));

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < md5.Hash.Length; i++)
            {
                // x2 gives two lowercase hex digits per byte, turning the 16-byte digest into 32
                // characters.
                sb.Append(md5.Hash[i].ToString("x2"));
            }

            string result = sb.ToString();
            System.Console.WriteLine(result);
            return result;
        }
    }
}
