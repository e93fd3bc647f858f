using System.Resources;

namespace DIHelper
{
    /// <summary>
    /// One shared lookup of the library's messages in the string table StringResources.resx.
    /// </summary>
    public class LocalResourceManager
    {
        private static readonly LocalResourceManager m_Instance = new LocalResourceManager();
        private readonly ResourceManager m_ResourceManager = new ResourceManager("DIHelper.StringResources", typeof(LocalResourceManager).Assembly);

        public static LocalResourceManager Instance()
        {
            return m_Instance;
        }

        public string GetString(string id)
        {
            return m_ResourceManager.GetString(id);
        }
    }
}
