/*
 * Holds the URL, source, destination and description of a site group copy request behind the
 * IOperation interface. Execute does no copying and throws an Exception on every call, whatever
 * values were supplied.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;

using CabLib;


namespace ZenteVex.Admin.Operation
{
    public class OperationCopySiteGroupImpl : OperationCommon, IOperation
    {
        private string url;
        private string source;
        private string destination;
        private string description;

        public OperationCopySiteGroupImpl(string theUrl, string theSource, string theDestination, string theDescription)
        {
            this.url = theUrl;
            this.source = theSource;
            this.destination = theDestination;
            this.description = theDescription;
        }

        public void Execute()
        {
            // Callers running this operation must expect and handle this Exception; nothing in
            // SharePoint is touched before it is thrown.
            throw new Exception("This operation is not implemented for WSS3 or SharePoint 2010.");
        }
    }
}
