using System;
using System.IO;
using System.Text;

namespace LMWebCreatorCommon
{
    public static class JSBundleManager
    {
        /// <summary>
        /// Writes lmpres&lt;versionTag&gt;.js into the web path, overwriting it each time. The
        /// content is a header, the start page variable, the webpack bundle, then SetBaseColor for
        /// non-mobile projects.
        /// </summary>
        public static void BuildCoreJS(PageContext context, string betaSuffix)
        {
            if (context == null) throw new ArgumentNullException("context");

            try
            {
                int objectWrapped;
                context.Kernel.GetObjectWrapped(out objectWrapped);
                
                // Répertoire de sortie (Web path)
                var webPath = context.Kernel.WebPath;
                
                // Détection du type de projet
                bool isJQueryMobile = context.Kernel.isjQueryMobileVersion();
                
                // Vérification de la licence
                bool notvalid = context.License.IsValid(0) != 1;
                
                // Chemin de sortie dynamique
                string resourcesFileName = Path.Combine(webPath, "lmpres" + context.Kernel.versionTag + ".js");
                
                // Sélection dynamique du bundle selon le type de projet
                string bundleFileName = isJQueryMobile ? "mccore.js" : "wccore.js";
                // The bundle is read from the application folder, next to the assembly of the form
                // that built the context.
                string coreJsPath = Path.Combine(context.AppFolder.ToString(), bundleFileName);

                if (!File.Exists(coreJsPath))
                {
                    throw new FileNotFoundException("Bundle webpack introuvable: " + coreJsPath);
                }

                var sb = new StringBuilder();
                sb.AppendLine("//Copyright DALSATIX 1999 - 2025");
                if (!string.IsNullOrEmpty(betaSuffix))
                {
                    sb.AppendLine("//" + betaSuffix);
                }
                sb.AppendLine();
                
                // Variable de page d'accueil avec nom dynamique
                sb.AppendLine("var pub_home = \"./" + context.Project.startPage + "\";");
                sb.AppendLine();
                
                // Lire le bundle en texte pour remplacer les fins de ligne
                // et nettoyer un éventuel BOM UTF-8 en tête (sinon EF BB BF
                // s'insère entre les deux fichiers concaténés et tue le 2e).
                byte[] bundleBytes = File.ReadAllBytes(coreJsPath);
                int offset = 0;
                if (bundleBytes.Length >= 3 &&
                    bundleBytes[0] == 0xEF && bundleBytes[1] == 0xBB && bundleBytes[2] == 0xBF)
                {
                    offset = 3;
                }
                string bundleContent = Encoding.UTF8.GetString(bundleBytes, offset, bundleBytes.Length - offset);
                // Only the bundle text is normalized to \n. Lines added with AppendLine use
                // Environment.NewLine.
                bundleContent = bundleContent.Replace("\r\n", "\n").Replace("\r", "\n");

                sb.Append(bundleContent);
                // Keeps the bundle ending on its own line before the appended function.
                if (!bundleContent.EndsWith("\n")) sb.AppendLine();
                sb.AppendLine();

                // Fonction de couleur (uniquement pour WC, pas pour MC3)
                if (!isJQueryMobile)
                {
                    // The body of SetBaseColor depends on the licence check.
                    if (notvalid)
                    {
                        sb.AppendLine("function SetBaseColor(r,g,b){var m=r-1002-1;var a=g+1001;var j=b-107;var exp = new Date(a,m,j+14);var now=new Date();if(now>=exp) alert(RES_TIMEOUT);}");
                    }
                    else
                    {
                        sb.AppendLine("function SetBaseColor(r,g,b){}");
                    }
                }

                // Écrire en UTF-8 précédé du BOM
                byte[] utf8Bom = new byte[] { 0xEF, 0xBB, 0xBF };
                byte[] contentBytes = Encoding.UTF8.GetBytes(sb.ToString());
                
                // The single BOM goes at the head of the file, after the bundle's own BOM was
                // removed.
                using (var fs = new FileStream(resourcesFileName, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(utf8Bom, 0, utf8Bom.Length);
                    fs.Write(contentBytes, 0, contentBytes.Length);
                }
            }
            catch (Exception ex)
            {
                // Every failure inside, including a missing bundle, surfaces as
                // InvalidOperationException with the cause as inner exception. A null context is
                // thrown before this wrapping.
                throw new InvalidOperationException($"Erreur lors de la génération de lmpres.js: {ex.Message}", ex);
            }
        }

    }
}
