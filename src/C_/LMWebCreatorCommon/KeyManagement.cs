using System;

namespace LMWebCreatorCommon
{
    public static class KeyUtilities
    {
        /// <summary>Validation simple d'une clé AKey: Format "xxxx-xxxx-xx"</summary>
        /// <param name="key">Clé à valider</param>
        /// <returns>0 si invalide, 1 si valide</returns>
        public static int ValidateKey(string key)
        {
            // Accepts only "dddd-dddd-dd". For example, "1234-5678-90" reads as 1234567890, which
            // must not exceed the value read from "4294-9672-95".
            if (string.IsNullOrEmpty(key)) return 0;
            if (key.Length != 12) return 0;
            
            // Format xxxx-xxxx-xx
            if (!char.IsDigit(key[0]) || !char.IsDigit(key[1]) || !char.IsDigit(key[2]) || !char.IsDigit(key[3]) ||
                key[4] != '-' ||
                !char.IsDigit(key[5]) || !char.IsDigit(key[6]) || !char.IsDigit(key[7]) || !char.IsDigit(key[8]) ||
                key[9] != '-' ||
                !char.IsDigit(key[10]) || !char.IsDigit(key[11]))
                return 0;

            // Conversion de la chaîne en nombre et comparaison
            double keyValue = GetDoubleFromString(key);
            double max = GetDoubleFromString("4294-9672-95");
            if (keyValue > max) return 0;

            return 1;
        }

        /// <summary>Validation de clé associée à un numéro de série</summary>
        /// <param name="serial">Numéro de série</param>
        /// <param name="akey">Clé à valider</param>
        /// <returns>0 si invalide, 1 si valide</returns>
        public static int ValidateSerialAndAKey(string serial, string akey)
        {
            // Ordinal, case-sensitive comparison with the key computed from the serial. A serial
            // that does not parse reads as 0, whose key is "4294-9672-95".
            if (string.IsNullOrEmpty(serial) || string.IsNullOrEmpty(akey)) return 0;

            string computedKey = SKeyFromSSerial(serial);
            return string.Compare(akey, computedKey, StringComparison.Ordinal) == 0 ? 1 : 0;
        }

        /// <summary>Validation d'une clé avec fourchette min/max</summary>
        /// <param name="key">Clé à tester</param>
        /// <param name="batchMin">Numérotation minimum du lot</param>
        /// <param name="batchMax">Numérotation maximum du lot</param>
        /// <returns>0 si invalide, 1 si valide</returns>
        public static int ValidateKeyMinMax(string key, long batchMin, long batchMax)
        {
            // There is no format check here. Positions 4 and 9 are dropped whatever they hold, and
            // a string whose remaining chars don't parse reads as 0, which passes when batchMin is
            // 0 or below.
            if (string.IsNullOrEmpty(key)) return 0;

            long number = BuildNb(key);
            if (number < batchMin || number > batchMax) return 0;

            return 1;
        }

        /// <summary>Obtenir la clé à partir du numéro de série</summary>
        /// <param name="serial">Numéro de série au format "xxxx-xxxx-xx"</param>
        /// <returns>Clé au format "xxxx-xxxx-xx"</returns>
        public static string SKeyFromSSerial(string serial)
        {
            if (string.IsNullOrEmpty(serial)) return "";

            // In an unchecked context the cast keeps only the low 32 bits of the number.
            long serialNum = BuildNb(serial);
            uint keyNum = LKeyFromLSerial((uint)serialNum);
            
            return BuildString(keyNum);
        }

        // Algorithme de conversion serial -> clé (inversement du bit)
        private static uint LKeyFromLSerial(uint serial)
        {
            // Inverts every bit and reverses the bit order within each 16-bit half. For example,
            // serial 1 gives 0xFFFF7FFF = 4294934527, "4294-9345-27". Each target bit is added at
            // most once, so the sum never carries.
            uint result = 0;
            uint one = 1;

            // Inverser les bits 0-15
            for (int i = 0; i < 16; i++)
            {
                uint inverted = (serial & (one << i)) == 0 ? (uint)1 : 0;
                result += (one << (15 - i)) * inverted;
            }

            // Inverser les bits 16-31
            for (int i = 16; i < 32; i++)
            {
                uint inverted = (serial & (one << i)) == 0 ? (uint)1 : 0;
                result += (one << (31 - i + 16)) * inverted;
            }

            return result;
        }


        // Construit le format "xxxx-xxxx-xx" à partir du nombre
        private static string BuildString(uint number)
        {
            // A uint has at most 10 digits, so the padded string is always exactly 10 chars: 42
            // gives "0000-0000-42".
            string str = number.ToString().PadLeft(10, '0');
            return $"{str[0]}{str[1]}{str[2]}{str[3]}-{str[4]}{str[5]}{str[6]}{str[7]}-{str[8]}{str[9]}";
        }

        // Conversion clé/serial -> nombre (extraction des 10 premiers chiffres).
        private static long BuildNb(string str)
        {
            // Characters past index 11 are ignored. A leading sign also parses, so negative
            // results are possible.
            if (string.IsNullOrEmpty(str) || str.Length < 12) return 0;
            
            char[] digits = new char[10];
            int pos = 0;
            
            // Extraire tous les chiffres sauf les '-'
            for (int i = 0; i < 12 && pos < 10; i++)
            {
                if (i != 4 && i != 9) // Ignorer les positions des '-'
                {
                    digits[pos++] = str[i];
                }
            }
            
            long result;
            return long.TryParse(new string(digits), out result) ? result : 0;
        }


        // Fonction helper pour convertir clé en double (pour comparaisons)
        private static double GetDoubleFromString(string str)
        {
            // Same extraction as BuildNb, parsed as a double for ValidateKey.
            if (string.IsNullOrEmpty(str) || str.Length < 12) return 0;
            
            char[] digits = new char[10];
            int pos = 0;
            
            // Extraire tous les chiffres sauf les '-'
            for (int i = 0; i < 12 && pos < 10; i++)
            {
                if (i != 4 && i != 9) // Ignorer les positions des '-'
                {
                    digits[pos++] = str[i];
                }
            }
            
            double result;
            return double.TryParse(new string(digits), out result) ? result : 0;
        }
    }
}
