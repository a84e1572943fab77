/*
 * Builds a text key for a facade operation from its name and named parameter values. Numbers are
 * formatted with invariant culture, so keys match across locales.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GarriZo.Facade.Operation_Interfaces
{
    public readonly struct FacadeSignatureParam
    {
        public FacadeSignatureParam(string name, double value)
        {
            Name = name ?? string.Empty;
            // Up to eight decimals with trailing zeros dropped: 1.50 gives "1.5", 2.0 gives "2",
            // and 0.123456789 gives "0.12345679".
            Value = value.ToString("0.########", CultureInfo.InvariantCulture);
        }

        public FacadeSignatureParam(string name, int value)
        {
            Name = name ?? string.Empty;
            Value = value.ToString(CultureInfo.InvariantCulture);
        }

        public FacadeSignatureParam(string name, string value)
        {
            Name = name ?? string.Empty;
            Value = value ?? string.Empty;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public static class FacadeSignatureService
    {
        /// <summary>
        /// Joins the trimmed operation name and each named parameter as "|name=value" in list
        /// order; for example " Glaze " with (width, 1.5), ("", 2), (count, 3) gives
        /// "Glaze|width=1.5|count=3".
        /// </summary>
        public static string BuildKey(string operationName, IReadOnlyList<FacadeSignatureParam> signatureParams)
        {
            // A null or blank operation name becomes "op".
            var safeOperation = string.IsNullOrWhiteSpace(operationName) ? "op" : operationName.Trim();
            var sb = new StringBuilder();
            sb.Append(safeOperation);

            if (signatureParams == null || signatureParams.Count == 0)
                return sb.ToString();

            for (var i = 0; i < signatureParams.Count; i++)
            {
                var p = signatureParams[i];
                // Unnamed parameters add nothing, including a default struct whose Name is null;
                // values are not trimmed.
                if (string.IsNullOrWhiteSpace(p.Name)) continue;
                sb.Append('|');
                sb.Append(p.Name.Trim());
                sb.Append('=');
                sb.Append(p.Value ?? string.Empty);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The same key as the list form, for parameters written out in the call.
        /// </summary>
        public static string BuildKey(string operationName, params FacadeSignatureParam[] signatureParams)
        {
            return BuildKey(operationName, (IReadOnlyList<FacadeSignatureParam>)signatureParams);
        }

        public static string BuildKey(string operationName, IFacadeSignatureSource source)
        {
            return BuildKey(operationName, source?.SignatureParams);
        }
    }
}
