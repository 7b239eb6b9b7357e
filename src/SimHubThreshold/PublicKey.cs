/*
 * Holds one constant string made of two pipe-separated segments.
 */
namespace LanreTia.SimHubThreshold {
    internal static class PublicKey {
        public const string Value = "JHPoMhKCXZnzbPQsMNA9zKCxaI34+/nbxEKvXeL3Heg=|9UaBuyCn/T0k9+U5Xt7fL5KlcBa0LNG0SzL2Kf9dgC8=";
    }
}
