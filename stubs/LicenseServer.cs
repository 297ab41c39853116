// Stand-in for the licence server (outside this project): it refuses every key, always.
namespace LicenseServer
{
    public static class LicenseServerClient
    {
        // Always false: no key, setting, date or flag makes this stand-in accept.
        public static bool Activate(string product, string version, string key, out string reason)
        {
            reason = $"Сервер лицензий отклонил ключ «{key}» ({product} {version}): ключ не найден.";
            return false;
        }
    }
}
