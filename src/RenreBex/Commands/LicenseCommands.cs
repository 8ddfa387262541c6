using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using RenreBex.Core; // <--- Necessário para acessar o Manager compartilhado
using Licensing;
using System.Windows;

namespace RenreBex.Commands
{
    /// <summary>
    /// Login and licence screens. Neither command checks authentication, so they remain usable
    /// without a valid licence.
    /// </summary>
    public class LicenseCommands
    {
        [CommandMethod("RENREBEX_LOGIN")]
        public void ShowLoginScreen()
        {
            // USA O MANAGER DA SESSÃO (Singleton Global)
            var manager = RenreBexSession.Manager;

            // Recarrega o estado do disco (caso tenha mudado por fora)
            manager.TryLoadCachedLicense();

            // A cached licence that is present but invalid still falls through to the login
            // screen.
            if (manager.CurrentLicense != null && manager.CurrentLicense.IsValid)
            {
                MessageBox.Show("Você já possui uma licença ativa!", "RenreBex", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Passa o manager para a View que vai usar
                var loginView = new LoginView(manager);
                // ShowDialog is modal and blocks AutoCAD until the window closes. Only an explicit
                // true result counts as a successful login.
                bool? result = loginView.ShowDialog();

                if (result == true)
                {
                    // Confirma para o usuário que tudo funcionou
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    doc.Editor.WriteMessage("\n[RenreBex] Login realizado com sucesso! Acesso liberado.\n");
                }
            }
        }

        [CommandMethod("RENREBEX_LIC_INFO")]
        public void ShowLicenseInfoScreen()
        {
            // USA O MANAGER DA SESSÃO (Para ler o usuário logado)
            var manager = RenreBexSession.Manager;
            manager.TryLoadCachedLicense();

            // With no cached licence this falls back to the login flow instead of showing empty
            // info. An invalid licence is still shown here.
            if (manager.CurrentLicense == null)
            {
                ShowLoginScreen();
                return;
            }

            var infoView = new LicenseInfoView(manager); // <--- USA SESSÃO
            infoView.ShowDialog();
        }
    }
}
