// Stand-in for SharePoint: web part base classes, their storage attribute and tool parts.
using System;
using System.Web.UI;

namespace Microsoft.SharePoint.WebPartPages
{
    public enum Storage { None = 0, Personal = 1, Shared = 2 }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage) { Storage = storage; }
        public Storage Storage { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ResourcesAttribute : Attribute
    {
        public ResourcesAttribute(string nameKey, string categoryKey, string descriptionKey)
        { NameKey = nameKey; CategoryKey = categoryKey; DescriptionKey = descriptionKey; }
        public string NameKey { get; private set; }
        public string CategoryKey { get; private set; }
        public string DescriptionKey { get; private set; }
    }

    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public virtual ToolPart[] GetToolParts() { return new ToolPart[] { new WebPartToolPart(), new CustomPropertyToolPart() }; }
        protected virtual void RenderWebPart(HtmlTextWriter output) { base.RenderContents(output); }
        protected override void RenderContents(HtmlTextWriter writer) { RenderWebPart(writer); }
        public virtual string LoadResource(string id) { return id; }
        public SPWeb Web { get { return WebControls.SPControl.GetContextWeb(Context); } }
        // Read when the part renders its frame; Mono's WebPart leaves it unimplemented.
        public override System.Web.UI.WebControls.ContentDirection Direction { get; set; }
    }

    public class WebPartPage : System.Web.UI.Page { }

    // The exception a web part throws to show its message to the user instead of the part.
    public class WebPartPageUserException : Exception
    {
        public WebPartPageUserException(string message) : base(message) { }
    }

    public class ToolPart : System.Web.UI.WebControls.WebParts.EditorPart
    {
        public override bool ApplyChanges() { return true; }
        public override void SyncChanges() { }
    }

    public class WebPartToolPart : ToolPart { }

    public class CustomPropertyToolPart : ToolPart
    {
    }
}
