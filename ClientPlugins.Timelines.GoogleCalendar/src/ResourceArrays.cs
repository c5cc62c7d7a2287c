/*
 * Serves numeric constants and serialized arrays decoded from embedded data. The first call to any
 * Get*Element method builds EmbeddedData.Instance once: it opens the manifest resource named by
 * GetDecodedText, inflates it with DeflateDecoder and fills four typed arrays, which the getters
 * then index. DeserializeArray handles a separate compressed blob whose header names the element
 * type and selects how each element is read.
 */
using System;
using System.IO;
using System.Reflection;

internal class ResourceArrays {
    /// <summary>
    /// An array whose stored count was zero or less stays null, so any call for it throws
    /// NullReferenceException; an index past the end throws IndexOutOfRangeException.
    /// </summary>
    public static int GetIntElement(int index) {
        return EmbeddedData.Instance.Ints[index];
    }

    public static long GetLongElement(int index) {
        return EmbeddedData.Instance.Longs[index];
    }

    public static float GetFloatElement(int index) {
        return EmbeddedData.Instance.Floats[index];
    }

    public static double GetDoubleElement(int index) {
        return EmbeddedData.Instance.Doubles[index];
    }

    public static Array DeserializeArray(byte[] data) {
        // Disposing the inflated stream at the end of the using block covers the reader built on
        // it.
        using (Stream stream = DeflateDecoder.Decompress(new MemoryStream(data))) {
            return EmbeddedData.ReadSerializedArray(stream);
        }
    }

    public static string GetDecodedText() {
        char[] chars = "".ToCharArray();
        // Each character is XORed with 127 to recover the text; the result names the embedded
        // resource.
        for (int index = chars.Length - 1; index >= 0; index--) {
            chars[index] = (char)(chars[index] ^ 127);
        }
        return new string(chars);
    }

    private sealed class EmbeddedData {
        /// <summary>
        /// Static initializers run in textual order, so this delegate must be set before Instance
        /// is built, or the constructor would invoke null.
        /// </summary>
        private static readonly TextProvider ResourceNameProvider = new TextProvider(GetDecodedText);
        public static readonly EmbeddedData Instance = new EmbeddedData();

        internal int[] Ints;
        internal long[] Longs;
        internal float[] Floats;
        internal double[] Doubles;

        private EmbeddedData() {
            Stream stream = DeflateDecoder.Decompress(Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceNameProvider.Invoke()));
            Load(stream);
        }

        private void Load(Stream stream) {
            BinaryReader reader = new BinaryReader(stream);

            // Each count and each int or long element is XORed with its own fixed key, while
            // floats and doubles are stored unmasked.
            int count = reader.ReadInt32() ^ 1761999064;
            if (count > 0) {
                Ints = new int[count];
                // Elements are filled from the last index down to 0, so the stream holds them in
                // reverse array order.
                while (--count >= 0) {
                    Ints[count] = reader.ReadInt32() ^ 900374157;
                }
            }

            count = reader.ReadInt32() ^ 446863360;
            if (count > 0) {
                Longs = new long[count];
                while (--count >= 0) {
                    Longs[count] = reader.ReadInt64() ^ 348130405;
                }
            }

            count = reader.ReadInt32() ^ 1304542304;
            if (count > 0) {
                Floats = new float[count];
                while (--count >= 0) {
                    Floats[count] = reader.ReadSingle();
                }
            }

            count = reader.ReadInt32() ^ 1669560028;
            if (count > 0) {
                Doubles = new double[count];
                while (--count >= 0) {
                    Doubles[count] = reader.ReadDouble();
                }
            }
        }

        /// <summary>
        /// The header is a masked length, a length-prefixed type name and a kind byte; kind 1
        /// returns raw bytes without resolving the type name.
        /// </summary>
        internal static Array ReadSerializedArray(Stream stream) {
            BinaryReader reader = new BinaryReader(stream);
            int length = reader.ReadInt32() ^ 1491482021;
            string typeName = reader.ReadString();
            byte kind = reader.ReadByte();
            if (kind == 1) {
                byte[] bytes = new byte[length];
                reader.Read(bytes, 0, length);
                return bytes;
            }
            // Type.GetType with throwOnError true throws if the named type cannot be found.
            Array array = Array.CreateInstance(Type.GetType(typeName, true), length);
            FillArray(kind, array, length, reader);
            return array;
        }

        /// <summary>
        /// The kind picks the BinaryReader method for every element, and SetValue throws if the
        /// boxed value does not fit the array's element type.
        /// </summary>
        private static void FillArray(byte kind, Array array, int length, BinaryReader reader) {
            for (int index = 0; index < length; index++) {
                object value;
                switch (kind) {
                case 3:
                    value = reader.ReadBoolean();
                    break;
                case 4:
                    value = reader.ReadDouble();
                    break;
                case 5:
                    value = reader.ReadInt16();
                    break;
                case 6:
                    value = reader.ReadInt32();
                    break;
                case 7:
                    value = reader.ReadInt64();
                    break;
                case 8:
                    value = reader.ReadSByte();
                    break;
                case 9:
                    value = reader.ReadSingle();
                    break;
                case 10:
                    value = reader.ReadUInt16();
                    break;
                case 11:
                    value = reader.ReadUInt32();
                    break;
                case 12:
                    value = reader.ReadUInt64();
                    break;
                case 13:
                    value = reader.ReadDecimal();
                    break;
                default:
                    // Any kind outside 3 to 13, 2 included, stops decoding here.
                    throw new InvalidOperationException();
                }
                array.SetValue(value, index);
            }
        }
    }

    private delegate string TextProvider();
}
