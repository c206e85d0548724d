namespace Talberen.Athena.AthenaEngine
{
    public delegate void RunTimeVariablesEventHandler(object sender, RuntimeVariableEventArgs e);
    public delegate void OpenQueryFromEngineEventHandler(object sender, OpenFromEngineEventArgs e);
    public delegate void DataExistenceWarningEventHandler(object sender, DataOverwriteEventArgs e);
    public delegate void ExcelNumberOfRowsWarningEventHandler(object sender, ExcelNoOfRowsEventArgs e);
    public delegate void ShowRunningIconEventHandler(object sender, ShowRunningIconEventArgs e);
    public delegate void ProductionServerTasksEventHandler(object sender, ProductionServerTasksEventArgs e);
    public delegate void EshuttleEventHandler(object sender, EshuttleEventArgs e);
    /// <summary>
    /// Returns a bool, so the raiser gets the subscriber's answer; with several subscribers only
    /// the last one's value comes back.
    /// </summary>
    public delegate bool FMWarningsEventHandler(object sender, FMWarningsEventArgs e);
    public delegate void CustomWarning();
    public delegate void RunTaskStatusEventHandler(object sender, RunTaskStatusEventArgs e);
    /// <summary>
    /// Also returns bool, with the same rule: only the last subscriber's answer reaches the raiser.
    /// </summary>
    public delegate bool AthenaEngineWarningsEventHandler(object sender, AthenEngineWarningsEventArgs e);
    public delegate void DlgStringParam(StringParameter e);
    public delegate void SentinelEventHandler(object sender, SentinelEventArgs e);
}

namespace Talberen.Athena.AthenaEngine.Extractor
{
    public delegate void IsGUILaunched(object sender, GUILauncherArgs e);
}
