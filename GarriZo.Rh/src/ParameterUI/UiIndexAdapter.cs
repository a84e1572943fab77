/*
 * Converts index values and index specs between zero-based internal numbers and the one-based
 * numbers shown in the UI. A spec is a list of tokens split on commas or semicolons; each token is
 * a keyword ("all", "last", "podiumtop"), a plain integer, an "a:b" range, or an expression-like
 * text. ToUiIndexSpec adds one to every plain number, and TryConvertUiSpecToInternal subtracts one
 * after checking each number against the UI bounds. Both directions share the range splitter and
 * endpoint parsers further down. Both rebuild the spec joined with ", ".
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarriZo.Parameter_Interfaces;

namespace GarriZo.ParameterUI
{
  internal static class UiIndexAdapter
  {
    /// <summary>
    /// Decides by substring match on the lowercased name, label and description joined with spaces.
    /// Any occurrence counts, including inside a longer word, and a null parameter gives false.
    /// </summary>
    public static bool IsOneBasedUiIndex(IntegerParameter parameter)
    {
      if (parameter == null)
        return false;

      var metadata = string.Join(" ",
        parameter.Name ?? string.Empty,
        parameter.Label ?? string.Empty,
        parameter.Description ?? string.Empty).ToLowerInvariant();

      if (metadata.Contains("index") || metadata.Contains("indices"))
        return true;

      // Keep a strict fallback for the only non-"index" prefab integer currently
      // that is displayed as 1-based in UI.
      if (metadata.Contains("mass id"))
        return true;

      return false;
    }

    /// <summary>
    /// ToUiIndex and ToInternalIndex are exact inverses by plus and minus one, for example internal
    /// 0 shows as 1. Neither checks bounds.
    /// </summary>
    public static int ToUiIndex(int internalIndex)
    {
      return internalIndex + 1;
    }

    public static int ToInternalIndex(int uiIndex)
    {
      return uiIndex - 1;
    }

    /// <summary>
    /// Never fails: tokens it cannot read are kept as written. Keywords come out lowercased
    /// whatever their input case, and blank input gives an empty string.
    /// </summary>
    public static string ToUiIndexSpec(string internalSpec)
    {
      if (string.IsNullOrWhiteSpace(internalSpec))
        return string.Empty;

      // RemoveEmptyEntries drops the empty pieces between doubled separators. Pieces that are only
      // spaces become empty after Trim and are skipped below.
      var tokens = internalSpec.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
      var normalized = new List<string>(tokens.Length);

      for (int i = 0; i < tokens.Length; i++)
      {
        var token = tokens[i].Trim();
        if (token.Length == 0)
          continue;

        if (string.Equals(token, "all", System.StringComparison.OrdinalIgnoreCase))
        {
          normalized.Add("all");
          continue;
        }

        if (string.Equals(token, "last", System.StringComparison.OrdinalIgnoreCase))
        {
          normalized.Add("last");
          continue;
        }

        if (string.Equals(token, "podiumtop", System.StringComparison.OrdinalIgnoreCase))
        {
          normalized.Add("podiumtop");
          continue;
        }

        // Each range endpoint is converted on its own, so "0:last" becomes "1:last" and "2:9"
        // becomes "3:10".
        if (TryParseSimpleRangeToken(token, out var leftToken, out var rightToken))
        {
          var left = ConvertInternalRangeEndpointToUi(leftToken);
          var right = ConvertInternalRangeEndpointToUi(rightToken);
          normalized.Add(left + ":" + right);
          continue;
        }

        // A plain integer is shifted up by one. Anything else, such as an expression, is copied
        // unchanged without being shifted.
        if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
          normalized.Add(ToUiIndex(value).ToString(CultureInfo.InvariantCulture));
        else
          normalized.Add(token);
      }

      return string.Join(", ", normalized);
    }

    /// <summary>
    /// Returns true with an empty internalSpec for blank input. On the first bad token it returns
    /// false, with error set and internalSpec left empty. Bounds are given as internal indices and
    /// compared in UI terms.
    /// </summary>
    public static bool TryConvertUiSpecToInternal(
      string uiSpec,
      int internalMin,
      int internalMax,
      out string internalSpec,
      out string error)
    {
      internalSpec = string.Empty;
      error = null;

      if (string.IsNullOrWhiteSpace(uiSpec))
        return true;

      // Example: internalMin 0 and internalMax 9 give uiMin 1 and uiMax 10. Then "1:3, 5" becomes
      // "0:2, 4" and "11" is rejected.
      int uiMin = ToUiIndex(internalMin);
      int uiMax = ToUiIndex(internalMax);

      var tokens = uiSpec.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
      var normalized = new List<string>(tokens.Length);

      for (int i = 0; i < tokens.Length; i++)
      {
        var token = tokens[i].Trim();
        if (token.Length == 0)
          continue;

        if (string.Equals(token, "all", System.StringComparison.OrdinalIgnoreCase))
        {
          normalized.Add("all");
          continue;
        }

        if (string.Equals(token, "last", System.StringComparison.OrdinalIgnoreCase))
        {
          normalized.Add("last");
          continue;
        }

        if (string.Equals(token, "podiumtop", System.StringComparison.OrdinalIgnoreCase))
        {
          normalized.Add("podiumtop");
          continue;
        }

        if (TryParseSimpleRangeToken(token, out var rawLeft, out var rawRight))
        {
          var left = (string)null;
          var right = (string)null;
          var leftInternal = (string)null;
          var rightInternal = (string)null;
          // The error texts come back through left and right. If the left endpoint fails, the
          // right call is skipped and right stays null, so the left message is used.
          if (!TryConvertUiRangeEndpointToInternal(rawLeft, uiMin, uiMax, out leftInternal, out left) ||
              !TryConvertUiRangeEndpointToInternal(rawRight, uiMin, uiMax, out rightInternal, out right))
          {
            error = left ?? right ?? ("Invalid range token '" + token + "'.");
            return false;
          }

          normalized.Add(leftInternal + ":" + rightInternal);
          continue;
        }

        // Ranges are tried first, so "(n):3" splits at its colon. Expression tokens are passed
        // through unconverted before the numeric parse, which would otherwise reject them.
        if (LooksLikeExpressionToken(token))
        {
          normalized.Add(token);
          continue;
        }

        int value;
        bool isLast;
        if (!TryParseUiEndpoint(token, uiMin, uiMax, out value, out isLast, out string endpointError))
        {
          error = endpointError ?? ("Invalid index token '" + token + "'.");
          return false;
        }

        if (isLast)
          normalized.Add("last");
        else
          normalized.Add(value.ToString(CultureInfo.InvariantCulture));
      }

      // The blank filter only drops empty entries. It never fails the conversion.
      internalSpec = string.Join(", ", normalized.Where(x => !string.IsNullOrWhiteSpace(x)));
      return true;
    }

    private static bool IsUiIndexInRange(int value, int min, int max)
    {
      return value >= min && value <= max;
    }

    /// <summary>
    /// Reads only keywords and integers, without range checks. "podiumtop" yields value 0 and
    /// isLast false, so callers that need to keep the keyword must compare the text themselves.
    /// </summary>
    private static bool TryParseInternalEndpoint(string token, out int value, out bool isLast)
    {
      value = 0;
      isLast = false;

      if (string.IsNullOrWhiteSpace(token))
        return false;

      if (string.Equals(token, "last", System.StringComparison.OrdinalIgnoreCase))
      {
        isLast = true;
        return true;
      }

      if (string.Equals(token, "podiumtop", System.StringComparison.OrdinalIgnoreCase))
      {
        isLast = false;
        value = 0;
        return true;
      }

      return int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// On success internalValue is already zero-based. Keywords skip the bounds check entirely.
    /// </summary>
    private static bool TryParseUiEndpoint(string token, int uiMin, int uiMax, out int internalValue, out bool isLast, out string error)
    {
      internalValue = 0;
      isLast = false;
      error = null;

      if (string.IsNullOrWhiteSpace(token))
      {
        error = "Index token cannot be empty.";
        return false;
      }

      if (string.Equals(token, "last", System.StringComparison.OrdinalIgnoreCase))
      {
        isLast = true;
        return true;
      }

      if (string.Equals(token, "podiumtop", System.StringComparison.OrdinalIgnoreCase))
      {
        isLast = false;
        internalValue = 0;
        return true;
      }

      if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
      {
        error = "Invalid index token '" + token + "'.";
        return false;
      }

      if (!IsUiIndexInRange(parsed, uiMin, uiMax))
      {
        error = $"Index must be between {uiMin} and {uiMax}.";
        return false;
      }

      internalValue = ToInternalIndex(parsed);
      return true;
    }

    /// <summary>
    /// Tokens reach here trimmed, so the whitespace test only matches inner spaces, as in "n + 1".
    /// A minus sign alone does not count, so "-1" is read as a number.
    /// </summary>
    private static bool LooksLikeExpressionToken(string token)
    {
      if (string.IsNullOrWhiteSpace(token))
        return false;

      return token.IndexOf('+') >= 0 ||
             token.IndexOf('*') >= 0 ||
             token.IndexOf('/') >= 0 ||
             token.IndexOf('(') >= 0 ||
             token.IndexOf(')') >= 0 ||
             token.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// Finds the one colon outside parentheses. Example: "(a:b):3" gives left "(a:b)" and right
    /// "3". A second top-level colon, unbalanced parentheses, or an empty side makes it return
    /// false.
    /// </summary>
    private static bool TryParseSimpleRangeToken(string token, out string left, out string right)
    {
      left = string.Empty;
      right = string.Empty;
      if (string.IsNullOrWhiteSpace(token))
        return false;

      var separator = -1;
      var depth = 0;
      for (int i = 0; i < token.Length; i++)
      {
        var c = token[i];
        if (c == '(')
        {
          depth++;
          continue;
        }

        if (c == ')')
        {
          depth--;
          if (depth < 0)
            return false;
          continue;
        }

        if (c == ':' && depth == 0)
        {
          if (separator >= 0)
            return false;
          separator = i;
        }
      }

      if (depth != 0)
        return false;

      // A colon as the first or last character leaves one side empty, as in ":3" or "3:".
      if (separator <= 0 || separator >= token.Length - 1)
        return false;

      left = token.Substring(0, separator).Trim();
      right = token.Substring(separator + 1).Trim();

      if (left.Length == 0 || right.Length == 0)
        return false;

      return true;
    }

    /// <summary>
    /// The "podiumtop" text is checked again because the parser turns it into 0, which would
    /// otherwise print as "1".
    /// </summary>
    private static string ConvertInternalRangeEndpointToUi(string endpoint)
    {
      if (string.IsNullOrWhiteSpace(endpoint))
        return string.Empty;

        var clean = endpoint.Trim();
      if (TryParseInternalEndpoint(clean, out var value, out var isLast))
      {
        if (string.Equals(clean, "podiumtop", System.StringComparison.OrdinalIgnoreCase))
          return "podiumtop";
        return isLast ? "last" : ToUiIndex(value).ToString(CultureInfo.InvariantCulture);
      }

      return clean;
    }

    /// <summary>
    /// Reads a number or keyword first. Only if that fails is an expression-like endpoint accepted
    /// as written. Otherwise the inner message, for example the out-of-range text, becomes the
    /// error.
    /// </summary>
    private static bool TryConvertUiRangeEndpointToInternal(
      string endpoint,
      int uiMin,
      int uiMax,
      out string internalEndpoint,
      out string error)
    {
      internalEndpoint = string.Empty;
      error = null;

      if (string.IsNullOrWhiteSpace(endpoint))
      {
        error = "Range endpoint cannot be empty.";
        return false;
      }

      var clean = endpoint.Trim();
      if (TryParseUiEndpoint(clean, uiMin, uiMax, out var value, out var isLast, out var innerError))
      {
        if (isLast)
          internalEndpoint = "last";
        else if (string.Equals(clean, "podiumtop", System.StringComparison.OrdinalIgnoreCase))
          internalEndpoint = "podiumtop";
        else
          internalEndpoint = value.ToString(CultureInfo.InvariantCulture);

        return true;
      }

      if (LooksLikeExpressionToken(clean))
      {
        internalEndpoint = clean;
        return true;
      }

      error = innerError ?? ("Invalid range endpoint '" + clean + "'.");
      return false;
    }
  }
}
