// Stand-in for the ZedGraph web control (ZedGraph.Web): raises RenderGraph on a master pane of the
// control's size and draws it with the ZedGraph package into a PNG, written as an inline PNG where the
// control renders in a page, or as the picture itself into the current response where Draw is called
// in RawImage mode.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ZedGraph
{
    public delegate void ZedGraphWebControlEventHandler(Graphics g, MasterPane masterPane);

    public class ZedGraphWeb : WebControl
    {
        public event ZedGraphWebControlEventHandler RenderGraph;

        public RenderModeType RenderMode { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Src, "data:image/png;base64," + Convert.ToBase64String(Png()));
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
        }

        /// <summary>Draws the graph into the current response: the PNG itself in RawImage mode, else its img tag.
        /// The flag is not used by this stand-in.</summary>
        public void Draw(bool flag)
        {
            HttpResponse response = HttpContext.Current.Response;
            if (RenderMode == RenderModeType.RawImage)
            {
                byte[] png = Png();
                response.ContentType = "image/png";
                response.OutputStream.Write(png, 0, png.Length);
            }
            else
            {
                using (var writer = new HtmlTextWriter(response.Output))
                    Render(writer);
            }
        }

        byte[] Png()
        {
            int width = (int)Width.Value, height = (int)Height.Value;
            var master = new MasterPane("", new RectangleF(0, 0, width, height));
            master.Add(new GraphPane(new RectangleF(0, 0, width, height), "", "", ""));
            using (var bitmap = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                if (RenderGraph != null) RenderGraph(g, master);
                master.Draw(g);
                using (var png = new MemoryStream())
                {
                    bitmap.Save(png, ImageFormat.Png);
                    return png.ToArray();
                }
            }
        }
    }
}
