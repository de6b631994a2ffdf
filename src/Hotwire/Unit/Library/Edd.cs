using System.Xml;

namespace Hotwire.Unit.Library
{
    /// <summary>
    /// The edition description (edition.edd). Its roots are relative paths that MainThread
    /// combines with the bits root and the current folder.
    /// </summary>
    public class Edd
    {
        public XmlDocument EddDocument;
        public string LocalRepositoryRoot;
        public string LocalEditionRoot;
        public string RemoteRepositoryRoot;

        public void LoadFromFile(string fileName)
        {
            EddDocument = new XmlDocument();
            EddDocument.XmlResolver = null;
            EddDocument.Load(fileName);
            LocalRepositoryRoot = EddDocument.SelectSingleNode("OpenHubPlatform/LocalRepositoryRoot").InnerText;
            LocalEditionRoot = EddDocument.SelectSingleNode("OpenHubPlatform/LocalEditionRoot").InnerText;
        }
    }
}
