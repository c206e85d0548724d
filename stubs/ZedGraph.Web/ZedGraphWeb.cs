// Stand-in for the ZedGraph web control (ZedGraph.Web): raises RenderGraph on a master pane of the
// control's size, draws it with the ZedGraph package and writes the picture as an inline PNG.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ZedGraph
{
    public delegate void ZedGraphWebControlEventHandler(Graphics g, MasterPane masterPane);

    public class ZedGraphWeb : WebControl
    {
        public event ZedGraphWebControlEventHandler RenderGraph;

        protected override void Render(HtmlTextWriter writer)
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
                    writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
                    writer.AddAttribute(HtmlTextWriterAttribute.Src, "data:image/png;base64," + Convert.ToBase64String(png.ToArray()));
                    writer.RenderBeginTag(HtmlTextWriterTag.Img);
                    writer.RenderEndTag();
                }
            }
        }
    }
}
