// Microsoft.VisualBasic の代替品 (Mono に実行時の Microsoft.VisualBasic.dll が無いため)
// ReadFeliCa64 が呼ぶメンバーだけを持つ

namespace Microsoft.VisualBasic
{
    public static class Strings
    {
        public static string StrDup(int Number, string Character)
        {
            // A negative Number throws ArgumentOutOfRangeException here, unlike Visual Basic,
            // which throws ArgumentException.
            return new string(Character[0], Number);
        }
    }
    public static class Conversion
    {
        public static string Hex(byte Number)
        {
            return Number.ToString("X");
        }
    }
}
