using System;
using System.IO;
using System.Reflection;

namespace SharedUtils
{
    internal class AssemblyInfoHelper
    {
        private readonly Assembly assembly;

        public AssemblyInfoHelper(Assembly assembly)
        {
            // All members read this reference, so it is rejected here rather than failing later in
            // a property getter.
            if (assembly == null)
            {
                throw new ArgumentNullException("assembly");
            }

            this.assembly = assembly;
        }

        public string ProductTitle
        {
            get
            {
                return GetAttributeValue<AssemblyTitleAttribute>(a => a.Title, Path.GetFileNameWithoutExtension(assembly.CodeBase));
            }
        }

        public string Version
        {
            get
            {
                var _version = this.assembly.GetName()
                                            .Version;

                if (_version != null)
                {
                    return _version.ToString();
                }
                else
                {
                    // This fixed string is returned only when the assembly name carries no
                    // version.
                    return "1.0.0.0";
                }
            }
        }

        /// <summary>
        /// The folder the assembly was loaded from (its CodeBase, so a shadow copy still gives the
        /// original folder).
        /// </summary>
        public string AssemblyDirectory
        {
            get
            {
                return Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath);
            }
        }

        public string Description
        {
            get
            {
                return GetAttributeValue<AssemblyDescriptionAttribute>(a => a.Description);
            }
        }

        public string Product
        {
            get
            {
                return GetAttributeValue<AssemblyProductAttribute>(a => a.Product);
            }
        }

        public string Copyright
        {
            get
            {
                return GetAttributeValue<AssemblyCopyrightAttribute>(a => a.Copyright);
            }
        }

        public string Company
        {
            get
            {
                return GetAttributeValue<AssemblyCompanyAttribute>(a => a.Company);
            }
        }

        protected string GetAttributeValue<TAttr>(Func<TAttr, string> resolveFunc, string defaultResult = null)
            where TAttr : Attribute
        {
            // Passing false means only attributes declared directly on this assembly are read, not
            // inherited ones.
            var _attributes = assembly.GetCustomAttributes(typeof(TAttr), false);

            if (_attributes.Length > 0)
            {
                // Only the first match is passed to the selector, and any further attributes of
                // the same type are ignored.
                return resolveFunc.Invoke((TAttr)_attributes[0]);
            }
            else
            {
                // Without a default, callers such as Description or Company get null when the
                // attribute is absent.
                return defaultResult;
            }
        }
    }
}
