using System.CodeDom.Compiler;
using System.ComponentModel;

namespace ZenteVex.Plugin.SVProcess
{
    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void cancelProcessCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void completeAssignmentCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void completeFormProcessCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void completeProcessCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void getApprovedProcessDataCompletedEventHandler(object sender, getApprovedProcessDataCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void getAssignmentsDataSetCompletedEventHandler(object sender, getAssignmentsDataSetCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void getAssignmentsXmlCompletedEventHandler(object sender, getAssignmentsXmlCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void getCompletedProcessDataCompletedEventHandler(object sender, getCompletedProcessDataCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void getProcessDataCompletedEventHandler(object sender, getProcessDataCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void getRejectedProcessDataCompletedEventHandler(object sender, getRejectedProcessDataCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void getRunningProcessDataCompletedEventHandler(object sender, getRunningProcessDataCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void getSharePointItemCompletedEventHandler(object sender, getSharePointItemCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void reAssignmentCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void startFormProcessCompletedEventHandler(object sender, startFormProcessCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void startFormProcessStandardCompletedEventHandler(object sender, startFormProcessStandardCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void startFormProcessStandardTextCompletedEventHandler(object sender, startFormProcessStandardTextCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void startProcessCompletedEventHandler(object sender, startProcessCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void startRouteCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void updateSharePointItemCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
}
