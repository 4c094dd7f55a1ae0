// Stand-in for the studio's download server, which can't be had here. It serves a release folder
// laid out as {channel}/{version}/… over HTTP on 127.0.0.1, builds {channel}/manifest.json from
// the files of the channel's version folder at each request, and signs it with an Ed25519 key of
// its own, key id "stub", made at start. The installer trusts only k1, so it refuses this
// manifest unless a test adds PublicKey to Config.Keys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

/// <summary>
/// The constructor starts the listener and a background thread. Serve hands each request to the
/// thread pool, and Answer maps the URL path to a file under root, or to Manifest when the path is
/// exactly {channel}/manifest.json. Manifest takes the last version folder in string order, lists
/// its files in ordinal order with their size and SHA-256, and signs the payload bytes.
/// </summary>
public sealed class StubServer : IDisposable
{
    public readonly string PublicKey;
    private readonly string root;
    private readonly HttpListener listener = new HttpListener();
    private readonly Ed25519PrivateKeyParameters key = new Ed25519PrivateKeyParameters(new SecureRandom());

    public StubServer(string root, int port)
    {
        this.root = Path.GetFullPath(root);
        PublicKey = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    // Usage: StubServer.exe PORT RELEASE_FOLDER
    static void Main(string[] args)
    {
        StubServer server = new StubServer(args[1], int.Parse(args[0]));
        Console.WriteLine("http://127.0.0.1:" + args[0] + " serving " + server.root + ", key stub = " + server.PublicKey);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose()
    {
        listener.Close();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); }
            catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(delegate { Answer(c); });
        }
    }

    private void Answer(HttpListenerContext c)
    {
        try
        {
            string[] parts = c.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string file = Path.Combine(root, string.Join("/", parts));
            byte[] body;
            if (parts.Length == 2 && parts[1] == "manifest.json") body = Manifest(parts[0]);
            else if (!parts.Contains("..") && File.Exists(file)) body = File.ReadAllBytes(file);
            else body = null;
            c.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(c.Request.Url + ": " + e.Message);
            c.Response.Abort();
        }
    }

    private byte[] Manifest(string channel)
    {
        string version = Directory.GetDirectories(Path.Combine(root, channel)).Select(Path.GetFileName).OrderBy(v => v).Last();
        string folder = Path.Combine(root, channel, version);
        List<object> files = new List<object>();
        foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream s = File.OpenRead(f))
                files.Add(new Dictionary<string, object>
                {
                    { "path", f.Substring(folder.Length + 1).Replace('\\', '/') },
                    { "size", s.Length },
                    { "sha256", BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant() }
                });
        }
        JavaScriptSerializer js = new JavaScriptSerializer();
        byte[] payload = Encoding.UTF8.GetBytes(js.Serialize(new Dictionary<string, object> { { "version", version }, { "files", files } }));
        Ed25519Signer signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(payload, 0, payload.Length);
        return Encoding.UTF8.GetBytes(js.Serialize(new Dictionary<string, string>
        {
            { "key", "stub" },
            { "payload", Convert.ToBase64String(payload) },
            { "signature", Convert.ToBase64String(signer.GenerateSignature()) }
        }));
    }
}
