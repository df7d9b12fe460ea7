/*
 * Formats diagnostic values as text: strings become escaped C# literals through the CodeDom C#
 * provider, and byte arrays become comma-separated hex.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;

namespace Calrira.PowerSensor
{
    public static class DiagnosticExtensions
    {
        public static string ToLiteral(this string input)
        {
            using (var writer = new StringWriter())
            {
                using (var provider = CodeDomProvider.CreateProvider("CSharp"))
                {
                    provider.GenerateCodeFromExpression(new CodePrimitiveExpression(input), writer, null);
                    return writer.ToString();
                }
            }
        }

        public static string ToHexString(this byte[] bytes)
        {
            // BitConverter gives "01-AB-FF"; replacing each dash and adding the prefix yields
            // "0x01, 0xAB, 0xFF". An empty array yields just "0x".
            return "0x" + BitConverter.ToString(bytes).Replace("-", ", 0x");
        }
    }
}
