/*
 * Answers a request for specific objects of one class. It reads the class and an optional view,
 * defaulting to "default", and builds virtual and ordinary property loaders. It requires an id on
 * every object child, queries all ids in one call, appends the results, then replaces view texts
 * the user is denied.
 */
using System.Runtime.InteropServices;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace ObnoDex.MiddleTier.ObjectInfo
{
    [ComVisible(false)]
    internal class ObjectsHandler : ObjectInfoHandler
    {
        public override void HandleRequest()
        {
            var cls = NeedMetadataClass(NeedRequestAttribute("class"));
            var view = GetRequestAttribute("view", "default");

            var virtualPropertyLoaders = GetRequestVirtualProperties(cls);
            var propertyLoaders = GetRequestProperties(cls, virtualPropertyLoaders);

            var idNodes = Request.SelectNodes("object");
            var ids = new DataId[idNodes.Count];
            for (int i = 0; i < ids.Length; ++i)
                ids[i] = new DataId(XmlUtils.NeedAttr(idNodes[i], "id"));

            var objects = Session[cls].Query("", ids);

            AppendResultObjects(objects, view, propertyLoaders, 0, -1);
            ReplaceDeniedViewTexts(cls.Name, view);
        }
    }
}
