using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Runtime.InteropServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RenreBex.Commands
{
    public class ThemeCommands
    {
        /// <summary>
        /// Native acedSetEnv writes AutoCAD environment settings that have no managed equivalent.
        /// </summary>
        [DllImport("accore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "acedSetEnv")]
        public static extern int acedSetEnv(string sym, string val);

        [CommandMethod("RenreBex", "TemaClaro", CommandFlags.Modal)]
        public void SetLightThemeCmd()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;

            try
            {


                // 1. Troca de cor
                dynamic preferences = AcadApp.Preferences;
                var display = preferences.Display;
                // Colour as the integer 0xEBEBEB, in the form the Display preferences object
                // expects.
                uint col = 15461355; // Hex #EBEBEB (Cinza Claro)

                // 2. Trocar as variáveis de imagem para o tema claro
                string colInt = "15461355";
                // Gradient is switched off first so the solid colours below take effect in the
                // parallel and perspective views.
                acedSetEnv("Use gradient background", "0");
                acedSetEnv("Parallel background", colInt);
                acedSetEnv("Perspective background", colInt);

                // 3. Alternar System Variable de tema de cor e de grafias (0 = Escuro, 1 = Claro)
                AcadApp.SetSystemVariable("COLORTHEME", 1);

                // Applied after COLORTHEME so the model background is set last.
                display.GraphicsWinModelBackgrndColor = col;


                ed.WriteMessage("\n[RenreBex] Tema Claro (Cinza) ativado com sucesso.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nErro ao aplicar tema claro: " + ex.Message);
            }
        }


        [CommandMethod("RenreBex", "TemaEscuro", CommandFlags.Modal)]
        public void SetDarkThemeCmd()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;

            try
            {
                // 1. Volta a cor da tela para escuro
                dynamic preferences = AcadApp.Preferences;
                var display = preferences.Display;
            
                // 2. Trocar as variáveis de imagem para o tema escuro
                uint col = 3156001;
                string colInt = "3156001";
                acedSetEnv("Use gradient background", "0");
                acedSetEnv("Parallel background", colInt);
                acedSetEnv("Perspective background", colInt);


                // 3. Alternar System Variable de tema de cor e de grafias (0 = Escuro, 1 = Claro)
                AcadApp.SetSystemVariable("COLORTHEME", 0);
                display.GraphicsWinModelBackgrndColor = col;


                ed.WriteMessage("\n[RenreBex] Tema Escuro (Cinza) ativado com sucesso.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nErro ao aplicar tema escuro: " + ex.Message);
            }
        }

    }
}
