// Stand-in for the COM+ admin catalog (COMAdmin.COMAdminCatalog): the catalog is kept in
// COMAdmin.catalog.xml beside the running program, and components are read from .NET assemblies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace COMAdmin
{
    public class COMAdminCatalog : ICOMAdminCatalog
    {
        // Errors of the last InstallComponent, read through the ErrorInfo collection.
        private List<CatalogObject> m_cErrors = new List<CatalogObject>();

        internal IList<CatalogObject> Errors
        {
            get { return m_cErrors; }
        }

        public object GetCollection(string CollectionName)
        {
            return new CatalogCollection(this, CollectionName, null);
        }

        /// <summary>
        /// The stand-in starts no application processes, so there is nothing to stop.
        /// </summary>
        public void ShutdownApplication(string ApplicationName)
        {
        }

        /// <summary>
        /// Adds each public, creatable class of the assembly to the application and saves at once.
        /// </summary>
        public void InstallComponent(string ApplicationName, string DllFile, string TypeLibrary, string ProxyStub)
        {
            Type[] arTypes;

            m_cErrors.Clear();
            try
            {
                arTypes = Assembly.LoadFrom(DllFile).GetExportedTypes();
            }
            catch (Exception ex)
            {
                // A missing file and a file that is not an assembly carry the HRESULTs
                // 0x80070002 and 0x8007000B.
                CatalogObject Error = new CatalogObject();
                Error.set_Value("Name", DllFile);
                Error.set_Value("ErrorCode", ex.HResult);
                m_cErrors.Add(Error);
                throw new COMException("Errors occurred while installing " + DllFile + ".", unchecked((int)0x80110401));
            }

            XmlDocument Catalog = Load();
            XmlElement Application = null;
            foreach (XmlElement Element in Catalog.DocumentElement.SelectNodes("application"))
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(new CatalogObject(Element).Name, ApplicationName))
                {
                    Application = Element;
                    break;
                }
            }

            foreach (Type Type in arTypes)
            {
                if (!Type.IsClass || Type.IsAbstract || null == Type.GetConstructor(Type.EmptyTypes))
                    continue;

                CatalogObject Component = new CatalogObject();
                ProgIdAttribute ProgId = (ProgIdAttribute)Attribute.GetCustomAttribute(Type, typeof(ProgIdAttribute));
                GuidAttribute ClassId = (GuidAttribute)Attribute.GetCustomAttribute(Type, typeof(GuidAttribute));
                // Mono leaves Type.GUID empty, so a missing Guid attribute is replaced by a hash
                // of the name that is the same on every run.
                Component.set_Value("Key", (null != ClassId ? new Guid(ClassId.Value) : new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Type.FullName)))).ToString("B"));
                Component.set_Value("Name", null != ProgId ? ProgId.Value : Type.FullName);
                if (null == CatalogCollection.Find(Application, "component", Component.Key))
                    Component.Save(Application, "component");
            }
            Save(Catalog);
        }

        internal static XmlDocument Load()
        {
            XmlDocument Catalog = new XmlDocument();
            if (File.Exists(FileName))
                Catalog.Load(FileName);
            else
                Catalog.LoadXml("<catalog/>");
            return Catalog;
        }

        internal static void Save(XmlDocument Catalog)
        {
            Catalog.Save(FileName);
        }

        private static string FileName
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "COMAdmin.catalog.xml"); }
        }
    }

    /// <summary>
    /// Applications, the Components of one application, or the catalog's ErrorInfo. Populate reads
    /// the saved catalog; SaveChanges writes only what changed through this collection.
    /// </summary>
    internal class CatalogCollection : ICatalogCollection
    {
        private COMAdminCatalog m_cCatalog = null;
        private string m_sName = null;
        private object m_oParentKey = null;
        private List<CatalogObject> m_cObjects = new List<CatalogObject>();
        private List<CatalogObject> m_cRemoved = new List<CatalogObject>();

        public CatalogCollection(COMAdminCatalog Catalog, string Name, object ParentKey)
        {
            m_cCatalog = Catalog;
            m_sName = Name;
            m_oParentKey = ParentKey;
        }

        public int Count
        {
            get { return m_cObjects.Count; }
        }

        public object this[int Index]
        {
            get { return m_cObjects[Index]; }
        }

        public object Add()
        {
            CatalogObject Object = new CatalogObject();
            Object.set_Value("Key", Guid.NewGuid().ToString("B"));
            m_cObjects.Add(Object);
            return Object;
        }

        public void Remove(int Index)
        {
            m_cRemoved.Add(m_cObjects[Index]);
            m_cObjects.RemoveAt(Index);
        }

        public void Populate()
        {
            m_cObjects.Clear();
            m_cRemoved.Clear();
            if ("ErrorInfo" == m_sName)
            {
                m_cObjects.AddRange(m_cCatalog.Errors);
                return;
            }

            foreach (XmlElement Element in GetParent(COMAdminCatalog.Load()).SelectNodes(ElementName))
                m_cObjects.Add(new CatalogObject(Element));
        }

        public void SaveChanges()
        {
            XmlDocument Catalog = COMAdminCatalog.Load();
            XmlElement Parent = GetParent(Catalog);

            foreach (CatalogObject Object in m_cRemoved)
            {
                XmlElement Element = Find(Parent, ElementName, Object.Key);
                if (null != Element)
                    Parent.RemoveChild(Element);
            }
            m_cRemoved.Clear();

            foreach (CatalogObject Object in m_cObjects)
                Object.Save(Parent, ElementName);
            COMAdminCatalog.Save(Catalog);
        }

        public object GetCollection(string CollectionName, object ObjectKey)
        {
            return new CatalogCollection(m_cCatalog, CollectionName, ObjectKey);
        }

        internal static XmlElement Find(XmlElement Parent, string ElementName, object Key)
        {
            foreach (XmlElement Element in Parent.SelectNodes(ElementName))
            {
                if (Equals(new CatalogObject(Element).Key, Key))
                    return Element;
            }
            return null;
        }

        private string ElementName
        {
            get { return "Components" == m_sName ? "component" : "application"; }
        }

        private XmlElement GetParent(XmlDocument Catalog)
        {
            if (null == m_oParentKey)
                return Catalog.DocumentElement;
            return Find(Catalog.DocumentElement, "application", m_oParentKey);
        }
    }

    /// <summary>
    /// One application, component or error: its values by name, Key and Name among them. Values
    /// are saved as text and read back as text.
    /// </summary>
    internal class CatalogObject : ICatalogObject
    {
        private Dictionary<string, object> m_cValues = new Dictionary<string, object>();
        private HashSet<string> m_cChanged = new HashSet<string>();

        public CatalogObject()
        {
        }

        public CatalogObject(XmlElement Element)
        {
            foreach (XmlElement Value in Element.SelectNodes("value"))
                m_cValues[Value.GetAttribute("name")] = Value.InnerText;
        }

        public object Name
        {
            get { return get_Value("Name"); }
        }

        public object Key
        {
            get { return get_Value("Key"); }
        }

        public object get_Value(string PropertyName)
        {
            object Value = null;
            m_cValues.TryGetValue(PropertyName, out Value);
            return Value;
        }

        public void set_Value(string PropertyName, object Value)
        {
            // Enums are kept as their numbers, as COM passes them.
            m_cValues[PropertyName] = Value is Enum ? Convert.ToInt32(Value) : Value;
            m_cChanged.Add(PropertyName);
        }

        /// <summary>
        /// Writes the changed values onto this object's element under Parent, made when missing.
        /// </summary>
        internal void Save(XmlElement Parent, string ElementName)
        {
            if (0 == m_cChanged.Count)
                return;

            XmlElement Element = CatalogCollection.Find(Parent, ElementName, Key);
            if (null == Element)
                Element = (XmlElement)Parent.AppendChild(Parent.OwnerDocument.CreateElement(ElementName));

            foreach (string PropertyName in m_cChanged)
            {
                XmlElement Value = (XmlElement)Element.SelectSingleNode("value[@name='" + PropertyName + "']");
                if (null == Value)
                {
                    Value = (XmlElement)Element.AppendChild(Parent.OwnerDocument.CreateElement("value"));
                    Value.SetAttribute("name", PropertyName);
                }
                Value.InnerText = Convert.ToString(m_cValues[PropertyName], CultureInfo.InvariantCulture);
            }
            m_cChanged.Clear();
        }
    }
}
