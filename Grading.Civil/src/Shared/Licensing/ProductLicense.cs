using LicenseServer;

namespace CivilKit.Shared.Licensing
{
    /// <summary>
    /// Лицензия продукта одной версии: пользоваться можно только после того, как сервер
    /// лицензий подтвердил ключ.
    /// </summary>
    public sealed class ProductLicense
    {
        readonly string _product, _version, _where;

        public ProductLicense(string product, string version, string where)
        {
            _product = product;
            _version = version;
            _where = where;
        }

        /// <summary>Ставится только подтверждением сервера лицензий.</summary>
        public bool CanUse { get; internal set; }

        public string DenyReason()
            => $"Нет лицензии на «{_product}» версии {_version}. Введите ключ {_where}.";

        /// <summary>Активация ключа на сервере лицензий; message — ответ для пользователя.</summary>
        public bool Activate(string? key, out string message)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                message = "Введите ключ лицензии.";
                return false;
            }
            if (!LicenseServerClient.Activate(_product, _version, key!.Trim(), out var reason))
            {
                message = reason;
                return false;
            }
            CanUse = true;
            message = $"Лицензия на «{_product}» версии {_version} активирована.";
            return true;
        }
    }
}
