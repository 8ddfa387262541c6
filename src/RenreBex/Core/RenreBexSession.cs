using Autodesk.AutoCAD.ApplicationServices;
using Licensing;
using System;
using System.Windows;

namespace RenreBex.Core
{
    /// <summary>
    /// Classe centralizadora de Sessão e Licenciamento para o aplicativo RenreBex.
    /// Segue o padrão Singleton para garantir que todo o ecossistema do add-in compartilhe uma única instância de licença em memória.
    /// </summary>
    public static class RenreBexSession
    {
        /// <summary>
        /// Created lazily on first use; the static methods have no locking.
        /// </summary>
        private static LicenseManager _manager;

        private static void Initialize()
        {
            // Keeps one LicenseManager for the whole add-in.
            if (_manager != null) return;


            var config = new LicenseConfig
            {
                AppName = "RenreBex",
                OwnerId = "YOUR_OWNER_ID",
                Version = "1.0",
                RegistryPath = @"Software\RenreBex",
                EncryptionSecret = "YOUR_ENCRYPTION_SECRET"
            };

            _manager = new LicenseManager(config);
        }

        /// <summary>
        /// Verifica se o usuário atual possui uma licença válida.
        /// </summary>
        /// <returns>True se autenticado; False e exibe mensagem de aviso se não autenticado.</returns>
        public static bool IsAuthenticated()
        {
            Initialize();

            // Reloads the cached licence on every call, so state changes made outside this session
            // are seen.
            _manager.TryLoadCachedLicense();

            if (_manager.CurrentLicense != null && _manager.CurrentLicense.IsValid)
            {
                return true;
            }

            // Shows the cache failure reason when there is one, otherwise tells the user to log in
            // from the ribbon.
            MessageBox.Show(
                _manager.LastCacheFailure?.Message ?? "Nenhuma licença ativa encontrada.\nPor favor, faça login no menu RenreBex > Login.",
                "Acesso Negado",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        /// <summary>
        /// Retorna a instância do LicenseManager para gerenciamento de licença.
        /// </summary>
        public static LicenseManager Manager
        {
            get
            {
                // Lazy creation, so callers never receive null.
                Initialize();
                return _manager;
            }
        }
    }
}
