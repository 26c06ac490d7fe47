/*
 * Produces plain names from arbitrary text: diacritics and the listed ligatures are flattened,
 * then characters not allowed in file names become '_', and ToVariableName also replaces every
 * ASCII punctuation mark. Example: "Größe: 1/2" becomes "Groesse_ 1_2".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Mobile4.Utils
{
  public static class UnicodeExtensions
  {
    public static string ToFileName(this string input)
    {
      var removedDic = RemoveDiacritics(input);
      // Matches \ / : * ? " < > | and the control characters U+0000 to U+001F.
      Regex rgx = new Regex("[\\\\/:*?\"<>|\\x00-\\x1f]");
      var removed = rgx.Replace(removedDic, Replacement_Character.ToString());
      return removed;
    }

    public static string ToVariableName(this string input)
    {
      var fileName = input.ToFileName();
      // These ranges cover all printable ASCII punctuation; letters, digits and space are kept.
      Regex rgx = new Regex("[!-/:-@[-`{-~]");
      string replaced = rgx.Replace(fileName, Replacement_Character.ToString());
      return replaced;
    }



    private const char Replacement_Character = '_';

    private static Dictionary<string, string> converter = new Dictionary<string, string>()
    {
      {"œ", "oe" },
      {"Œ", "OE" },
      {"æ", "ae" },
      {"Æ", "AE" },
      {"ä", "ae" },
      {"Ä", "AE" },
      {"ö", "oe" },
      {"Ö", "OE" },
      {"ü", "ue" },
      {"Ü", "UE" },
      {"ß", "ss" }
    };

    public static string RemoveDiacritics(this string input)
    {
        if (input == null)
            return null;

        // Umlauts and ligatures are replaced before decomposition, because afterwards "ä" would
        // become "a" plus a mark and lose its "e"; only precomposed forms match the table.
        var formD = TransformLigatures(input);
        var withoutDiacritics =
            formD.Normalize(NormalizationForm.FormD)
                .ToCharArray()
                .Select(@char => new
                {
                    @char,
                    unicodeChar = CharUnicodeInfo.GetUnicodeCategory(@char)
                })
                .Where(a => a.unicodeChar != UnicodeCategory.NonSpacingMark)
                .Select(a => a.@char);

        return new string(withoutDiacritics.ToArray()).Normalize(NormalizationForm.FormC);
    }

    private static string TransformLigatures(this string input)
    {
      var inputFormD = input;
      foreach (var kvp in converter)
      {
        inputFormD = inputFormD.Replace(kvp.Key, kvp.Value);
      }

      // FormKD also maps compatibility characters, such as the "ﬁ" ligature to "fi".
      return inputFormD.Normalize(NormalizationForm.FormKD);
    }


  }
}
