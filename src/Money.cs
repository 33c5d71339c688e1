/*
 * Formats amounts as whole numbers with comma group separators, parses digit text back into a
 * decimal, and reformats a bound TextBox as the user types while keeping the caret beside the same
 * digits.
 */
using System;using System.Globalization;using System.Linq;using System.Text;using System.Windows.Forms;
namespace billiard{internal static class Money{internal static string Format(decimal value){return value.ToString("N0",CultureInfo.InvariantCulture);}
/// <summary>
/// Any Unicode decimal digit is mapped to its ASCII form, and the listed separators are skipped;
/// any other character fails the parse, and so does empty text.
/// </summary>
internal static bool TryParse(string text,out decimal value){var s=new StringBuilder();foreach(char c in(text??"").Trim()){if(c==','||c=='٬'||c==' ')continue;int n=(int)char.GetNumericValue(c);if(!char.IsDigit(c)||n<0||n>9){value=0;return false;}s.Append((char)('0'+n));}return decimal.TryParse(s.ToString(),NumberStyles.None,CultureInfo.InvariantCulture,out value);}
/// <summary>
/// Removing the handler before adding it keeps repeated Bind calls from attaching it twice.
/// </summary>
internal static void Bind(TextBox input){input.TextChanged-=FormatInput;input.TextChanged+=FormatInput;input.RightToLeft=RightToLeft.No;input.TextAlign=HorizontalAlignment.Right;}
internal static void Unbind(TextBox input){input.TextChanged-=FormatInput;}
/// <summary>
/// The caret keeps the same count of digits after it. For example, with "12345" and the caret after
/// "12", three digits remain, so in "12,345" it lands before "3". Detaching the handler around the
/// Text assignment stops it from firing again on its own change.
/// </summary>
private static void FormatInput(object sender,EventArgs args){var input=(TextBox)sender;decimal value;if(input.Text.Length==0||!TryParse(input.Text,out value))return;string f=Format(value);if(input.Text==f)return;int digits=input.Text.Skip(input.SelectionStart).Count(char.IsDigit);input.TextChanged-=FormatInput;input.Text=f;int caret=f.Length;while(caret>0&&digits>0){caret--;if(char.IsDigit(f[caret]))digits--;}input.SelectionStart=caret;input.TextChanged+=FormatInput;}}}
