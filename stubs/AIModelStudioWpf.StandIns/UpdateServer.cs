// Stands in for the update server: the version manifest that UpdateClient reads, and the update
// package it names, whose SHA-256 the manifest states.
using System.Net;
using System.Text;

namespace AIModelStudioWpf.StandIns
{
    /// <summary>
    /// GET /update/version.json answers the manifest (the query string is ignored);
    /// GET /update/package/&lt;version&gt; answers the bytes of each package published.
    /// </summary>
    public sealed class UpdateServer : StandInServer
    {
        private readonly object _gate = new object();
        private string _version;
        private string _statedSha256;

        public UpdateServer()
        {
            Publish("1.0.0", false);
        }

        public string ManifestUrl { get { return BaseUrl + "/update/version.json"; } }

        /// <summary>
        /// Publishes a version with a package built from it. With wrongHash the manifest states
        /// the hash of other bytes, so the package fails its check.
        /// </summary>
        public void Publish(string version, bool wrongHash)
        {
            byte[] package = Encoding.UTF8.GetBytes("update package " + version);
            Publish(version, package, Sha256(wrongHash ? Encoding.UTF8.GetBytes("not the package " + version) : package));
        }

        /// <summary>Publishes a version whose package is these bytes; the manifest states sha256.</summary>
        public void Publish(string version, byte[] package, string sha256)
        {
            Serve("/update/package/" + version, "application/octet-stream", package);
            lock (_gate)
            {
                _version = version;
                _statedSha256 = sha256;
            }
        }

        protected override void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string version;
            string hash;
            lock (_gate)
            {
                version = _version;
                hash = _statedSha256;
            }
            if (path == "/update/version.json")
            {
                WriteJson(context, 200, new { version = version, packageUrl = BaseUrl + "/update/package/" + version, sha256 = hash, force = false, notes = "" });
            }
            else
            {
                WriteJson(context, 404, new { error = "not found: " + path });
            }
        }
    }
}
