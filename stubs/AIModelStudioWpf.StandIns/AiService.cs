// Stands in for the AI services that ApiClient calls: the generateContent proxy, the Gemini-style
// generateContent route (text and images), chat completions, gpt-image and Seedream v5. Text
// answers are computed from the request; images are PNGs shaped by the asked ratio or size and
// coloured by a hash of the prompt. Keys the account stand-in did not issue get 401.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AIModelStudioWpf.StandIns
{
    /// <summary>
    /// POST /proxy/generateContent (account token in the body), POST
    /// /v1beta/models/&lt;model&gt;:generateContent?key=, POST /v1/chat/completions, POST
    /// /v1/images/edits (multipart) and POST /v1/images/generations (Bearer key); GET /files/&lt;id&gt;
    /// serves the images answered as a URL.
    /// </summary>
    public sealed class AiService : StandInServer
    {
        private readonly AccountService _accounts;
        private readonly ConcurrentDictionary<string, bool> _failing = new ConcurrentDictionary<string, bool>();

        public AiService(AccountService accounts)
        {
            _accounts = accounts;
        }

        /// <summary>
        /// Makes a text route ("generateContent" or "chat") answer 500 until it is set back, so a
        /// test can watch the client fall back to the other route.
        /// </summary>
        public void SetTextRouteFailing(string route, bool failing)
        {
            _failing[route] = failing;
        }

        protected override void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string bearer = AuthorizationKey(request);
            if (path == "/proxy/generateContent")
            {
                var body = ReadJson(context);
                if (!Allowed(context, _accounts.IsSession(Str(body, "authToken")))) return;
                GenerateContent(context, List(Field(body, "parts")), Field(body, "generationConfig"), "proxy");
            }
            else if (path.StartsWith("/v1beta/models/") && path.EndsWith(":generateContent"))
            {
                var body = ReadJson(context);
                if (!Allowed(context, _accounts.IsIssuedKey(request.QueryString["key"] ?? ""))) return;
                GenerateContent(context, List(Field(List(Field(body, "contents")).FirstOrDefault(), "parts")), Field(body, "generationConfig"), "generateContent");
            }
            else if (path == "/v1/chat/completions")
            {
                var body = ReadJson(context);
                if (!Allowed(context, _accounts.IsIssuedKey(bearer)) || Failing(context, "chat")) return;
                var text = new StringBuilder();
                var images = new List<byte[]>();
                foreach (object message in List(Field(body, "messages")))
                {
                    object content = Field(message, "content");
                    if (content is string) text.AppendLine((string)content);
                    foreach (object item in List(content))
                    {
                        text.AppendLine(Str(item, "text"));
                        string url = Str(Field(item, "image_url"), "url");
                        if (url.StartsWith("http://127.0.0.1")) using (var web = new WebClient()) images.Add(web.DownloadData(url));
                    }
                }
                WriteJson(context, 200, new Dictionary<string, object>
                {
                    { "choices", new object[] { new Dictionary<string, object> { { "index", 0 }, { "message", new Dictionary<string, object> { { "role", "assistant" }, { "content", Answer(text.ToString(), images) } } }, { "finish_reason", "stop" } } } }
                });
            }
            else if (path == "/v1/images/edits")
            {
                if (!Allowed(context, _accounts.IsIssuedKey(bearer))) return;
                Dictionary<string, object> fields = MultipartFields(request.ContentType, ReadBody(context));
                WriteImage(context, Str(fields, "prompt"), Str(fields, "size"), Str(fields, "response_format"));
            }
            else if (path == "/v1/images/generations")
            {
                var body = ReadJson(context);
                if (!Allowed(context, _accounts.IsIssuedKey(bearer))) return;
                WriteImage(context, Str(body, "prompt"), Str(body, "size"), Str(body, "response_format"));
            }
            else
                WriteJson(context, 404, new { error = "not found: " + path });
        }

        private bool Failing(HttpListenerContext context, string route)
        {
            bool failing;
            if (_failing.TryGetValue(route, out failing) && failing) WriteJson(context, 500, new { error = new { message = route + " is failing" } });
            return failing;
        }

        /// <summary>An image when the config asks for IMAGE, otherwise the model's text answer.</summary>
        private void GenerateContent(HttpListenerContext context, List<object> parts, object generationConfig, string route)
        {
            var text = new StringBuilder();
            var images = new List<byte[]>();
            foreach (object part in parts)
            {
                text.AppendLine(Str(part, "text"));
                string data = Str(Field(part, "inline_data") ?? Field(part, "inlineData"), "data");
                if (data.Length > 0) images.Add(Convert.FromBase64String(data));
            }
            Dictionary<string, object> answer;
            if (List(Field(generationConfig, "responseModalities")).Contains("IMAGE"))
            {
                int[] size = Shape(Str(Field(generationConfig, "imageConfig"), "aspectRatio"));
                answer = new Dictionary<string, object> { { "inlineData", new Dictionary<string, object> { { "mimeType", "image/png" }, { "data", Convert.ToBase64String(Png(text.ToString(), size)) } } } };
            }
            else
            {
                if (Failing(context, route)) return;
                answer = new Dictionary<string, object> { { "text", Answer(text.ToString(), images) } };
            }
            WriteJson(context, 200, new Dictionary<string, object>
            {
                { "candidates", new object[] { new Dictionary<string, object> { { "content", new Dictionary<string, object> { { "role", "model" }, { "parts", new object[] { answer } } } }, { "finishReason", "STOP" } } } }
            });
        }

        /// <summary>Answers "url" with an address under /files/, anything else with b64_json.</summary>
        private void WriteImage(HttpListenerContext context, string prompt, string size, string responseFormat)
        {
            byte[] png = Png(prompt, Shape(size));
            object item;
            if (responseFormat == "url")
                item = new Dictionary<string, object> { { "url", Serve("/files/" + Guid.NewGuid().ToString("N") + ".png", "image/png", png) } };
            else item = new Dictionary<string, object> { { "b64_json", Convert.ToBase64String(png) } };
            WriteJson(context, 200, new Dictionary<string, object> { { "created", DateTime.UtcNow.Ticks }, { "data", new[] { item } } });
        }

        /// <summary>The model's text: a video script, pose plans or the product details the prompt asks for.</summary>
        private static string Answer(string text, List<byte[]> images)
        {
            if (text.Contains("\"shots\"")) return Json.Serialize(Script(text));
            Match count = Regex.Match(text, @"Plan (\d+) model photos");
            if (count.Success) return Json.Serialize(new Dictionary<string, object> { { "detail", Plans(text, int.Parse(count.Groups[1].Value)) } });
            return Json.Serialize(Details(text, images));
        }

        /// <summary>
        /// One shot per shot asked for (6 when the prompt names no number), each built from the
        /// requirement line.
        /// </summary>
        private static Dictionary<string, object> Script(string text)
        {
            Match number = Regex.Match(text, @"(\d+) shots");
            int count = number.Success ? int.Parse(number.Groups[1].Value) : 6;
            string requirement = Regex.Match(text, @"Requirement: ?(.*)").Groups[1].Value.Trim();
            var shots = new List<object>();
            for (int i = 1; i <= count; i++)
                shots.Add(new Dictionary<string, object> { { "shot_index", i }, { "prompt_zh", "镜头" + i + "：" + requirement }, { "duration", 15 / count } });
            return new Dictionary<string, object> { { "grid_prompt", count + " 格分镜：" + requirement }, { "shots", shots } };
        }

        /// <summary>
        /// The back views come first, as the prompt asks; each front view takes the expression the
        /// prompt's guide gives for its number.
        /// </summary>
        private static List<object> Plans(string text, int count)
        {
            Match backs = Regex.Match(text, @"(\d+) back views");
            int backCount = backs.Success ? int.Parse(backs.Groups[1].Value) : 0;
            var plans = new List<object>();
            for (int i = 1; i <= count; i++)
            {
                string view = i <= backCount ? "back" : "front";
                string expression = Regex.Match(text, "第" + i + "个正面图 expression 必须自然包含：(.*)").Groups[1].Value.Trim();
                plans.Add(new Dictionary<string, object>
                {
                    { "Index", i }, { "view", view }, { "twist", view + " pose " + i }, { "expression", expression },
                    { "task_goal", "photo " + i + " of " + count + ", " + view + " view" },
                    { "action_expression", view + " pose " + i + (expression.Length > 0 ? ", " + expression : "") },
                    { "model_angle", view }, { "camera_angle", "eye level" }
                });
            }
            return plans;
        }

        /// <summary>
        /// The size from the prompt, and the colour and pattern of the first image (the mean of
        /// its pixels; plain when every pixel is that colour).
        /// </summary>
        private static Dictionary<string, object> Details(string text, List<byte[]> images)
        {
            Match size = Regex.Match(text, @"Size information: ?(.*)|模特最终拍摄尺码：(.*?)码");
            string sizeInfo = (size.Groups[1].Success ? size.Groups[1].Value : size.Groups[2].Value).Trim();
            string color = "", fabric = "";
            if (images.Count > 0)
                using (var bitmap = new Bitmap(new MemoryStream(images[0])))
                {
                    var pixels = new List<Color>();
                    for (int y = 0; y < bitmap.Height; y += Math.Max(1, bitmap.Height / 16))
                        for (int x = 0; x < bitmap.Width; x += Math.Max(1, bitmap.Width / 16)) pixels.Add(bitmap.GetPixel(x, y));
                    Color mean = Color.FromArgb((int)pixels.Average(p => p.R), (int)pixels.Average(p => p.G), (int)pixels.Average(p => p.B));
                    color = "#" + mean.R.ToString("X2") + mean.G.ToString("X2") + mean.B.ToString("X2");
                    fabric = pixels.All(p => p.ToArgb() == mean.ToArgb()) ? "plain" : "patterned";
                }
            return new Dictionary<string, object>
            {
                { "StyleName", "style " + Sha256(Encoding.UTF8.GetBytes(text)).Substring(0, 6).ToUpperInvariant() }, { "Color", color }, { "Fabric", fabric },
                { "Highlights", images.Count + " reference images" }, { "SizeInfo", sizeInfo },
                { "SizeDetail", "size " + sizeInfo }
            };
        }

        /// <summary>"W:H" or "WxH" scaled to a long edge of 512 pixels; 1:1 when neither reads.</summary>
        private static int[] Shape(string value)
        {
            Match match = Regex.Match(value ?? "", @"(\d+)\s*[:x]\s*(\d+)");
            double w = match.Success ? double.Parse(match.Groups[1].Value) : 1, h = match.Success ? double.Parse(match.Groups[2].Value) : 1;
            double scale = 512 / Math.Max(w, h);
            return new[] { Math.Max(1, (int)Math.Round(w * scale)), Math.Max(1, (int)Math.Round(h * scale)) };
        }

        private static byte[] Png(string prompt, int[] size)
        {
            using (var bitmap = new Bitmap(size[0], size[1]))
            using (var g = Graphics.FromImage(bitmap))
            using (var output = new MemoryStream())
            {
                g.Clear(ColorOf(prompt));
                bitmap.Save(output, ImageFormat.Png);
                return output.ToArray();
            }
        }

        /// <summary>The colour an image for this prompt gets: the first three bytes of its SHA-256.</summary>
        public static Color ColorOf(string prompt)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(prompt ?? ""));
                return Color.FromArgb(hash[0], hash[1], hash[2]);
            }
        }

        /// <summary>The text fields of a multipart/form-data body; file parts are left out.</summary>
        private static Dictionary<string, object> MultipartFields(string contentType, byte[] body)
        {
            var fields = new Dictionary<string, object>();
            string boundary = "--" + Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            Encoding latin1 = Encoding.GetEncoding(28591);
            foreach (string part in latin1.GetString(body).Split(new[] { boundary }, StringSplitOptions.None))
            {
                int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                Match name = Regex.Match(part, "name=\"?([^\";\r\n]+)");
                if (split < 0 || !name.Success || part.Substring(0, split).Contains("filename")) continue;
                string value = part.Substring(split + 4);
                if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
                fields[name.Groups[1].Value] = Encoding.UTF8.GetString(latin1.GetBytes(value));
            }
            return fields;
        }

        private static List<object> List(object value)
        {
            return value is object[] ? new List<object>((object[])value) : new List<object>();
        }
    }
}
