/*
 * Read-only details of one stored file version: label, id, URL, creation time, creator, size and
 * check-in comment.
 */
namespace ZenteVex.SharePoint.Page
{
    using System;

    public interface ISPFileVersion
    {
        string Label { get; }
        int ID { get; }
        string Url { get; }
        System.DateTime Created { get; }
        string CreatedBy { get; }
        int Size { get; }
        string CheckInComment { get; }
    }
}
