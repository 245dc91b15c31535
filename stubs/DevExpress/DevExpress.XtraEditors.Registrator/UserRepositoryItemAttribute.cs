// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;

namespace DevExpress.XtraEditors.Registrator
{
    /// <summary>Names the static method of a repository item class that registers its editor.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class UserRepositoryItemAttribute : Attribute
    {
        /// <summary>
        /// This stub drops the method name, unlike DevExpress, which keeps it as
        /// RegistrationMethodName.
        /// </summary>
        public UserRepositoryItemAttribute(string registrationMethodName)
        {
        }
    }
}
