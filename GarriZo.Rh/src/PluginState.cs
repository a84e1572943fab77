/*
 * Static server-check state; ServerValid stays false until a result exists that succeeded and
 * carried a valid message.
 */
namespace GarriZo
{
    public static class PluginState
    {
        public static bool ServerChecked { get; set; }
        public static Rh.HttpHelpers.HttpResult ServerResult { get; set; }
        public static bool ServerValid => ServerResult != null && ServerResult.Success && ServerResult.IsValidMessage;
    }
}
