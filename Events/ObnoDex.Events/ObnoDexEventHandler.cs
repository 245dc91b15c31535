/*
 * Serves as the base for event handlers: it holds the application and user, runs OnSave only for
 * elements of an "update" request, and receives the old-to-new id map through Commit after saving.
 */
using System.Collections.Generic;
using System.Xml;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.Events
{
    public abstract class ObnoDexEventHandler
    {
        protected readonly DataApplication Application;       
        protected readonly string User;
        
        protected abstract void OnSave(XmlElement element);

        public abstract void Commit(Dictionary<string, string> idMapping);

        protected ObnoDexEventHandler(DataApplication application, string userName)
        {
            Application = application;
            User = userName;
        }

        public void Execute(XmlElement element)
        {
            if (element == null || element.OwnerDocument.DocumentElement.Name != "update")
                return;

            OnSave(element);
        }
    }
}
