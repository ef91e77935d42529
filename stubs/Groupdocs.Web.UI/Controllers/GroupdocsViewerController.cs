// Stands in for GroupDocs viewer's MVC controller: lists the files under the viewer's storage root when enabled.
using System.IO;
using System.Linq;
using System.Web.Mvc;

namespace Groupdocs.Web.UI.Controllers
{
    public class GroupdocsViewerController : Controller
    {
        public ActionResult LoadFileBrowserTreeData(string path)
        {
            if (!Viewer.FileListRequestHandlingEnabled || Viewer.RootStoragePath == null)
                return new HttpStatusCodeResult(404);
            var dir = Path.Combine(Viewer.RootStoragePath, path ?? string.Empty);
            return Json(Directory.GetFiles(dir).Select(Path.GetFileName).ToArray(), JsonRequestBehavior.AllowGet);
        }
    }
}
