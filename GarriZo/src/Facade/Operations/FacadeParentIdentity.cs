/*
 * Turns a definition key into a source token. A non-blank key is trimmed and follows the
 * definition prefix. Otherwise the fallback prefix is followed by the index in invariant culture.
 */
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.StateManagement;
using Eto.Drawing;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using System;
using System.Globalization;

namespace GarriZo.Facade.Operations
{
    internal static class FacadeParentIdentity
    {
        internal static string NormalizeDefinitionKey(string definitionKey)
        {
            if (string.IsNullOrWhiteSpace(definitionKey))
                return null;
            return definitionKey.Trim();
        }

        internal static string BuildSourceToken(string definitionKey, string definitionPrefix, string fallbackPrefix, int fallbackIndex)
        {
            string normalizedKey = NormalizeDefinitionKey(definitionKey);
            // Example: key " A1 " with prefix "def:" gives "def:A1". A blank key with fallback
            // "zone" and index 3 gives "zone3". A null prefix adds nothing.
            if (!string.IsNullOrWhiteSpace(normalizedKey))
                return (definitionPrefix ?? string.Empty) + normalizedKey;

            return (fallbackPrefix ?? string.Empty) + fallbackIndex.ToString(CultureInfo.InvariantCulture);
        }
    }
}
