/*
 * Keeps an ordered list of installation steps and runs them. Install calls each step in insertion
 * order, Uninstall walks the list backwards, and after every step each listener gets the
 * zero-based step index and the total. Steps are stored as plain objects and cast to
 * IInstallationStep when they run. When TestStep is set, both methods run only that step and skip
 * the list and the listeners. The constructor flag makes AddStep run each step at once against the
 * console instead of storing it.
 */
using System;
using System.Windows.Forms;

using System.IO;
using System.Xml.Serialization;
using System.Collections;

using System.Threading;

namespace ZenteVex.Tools
{
    /// <summary>
    /// Contract for one unit of work; the installer passes its log writer to both methods.
    /// </summary>
    public interface IInstallationStep
    {
        void Install(TextWriter theLog);
        void Uninstall(TextWriter theLog);
    }

    /// <summary>
    /// Called after each step. current is zero-based, so the last call of a run reports total minus
    /// one.
    /// </summary>
    public interface IInstallationListener
    {
        void StepExecuted(int current, int total);
    }

    // These references are required for serialization of classes
    // implementing IInstallationStep interface
    [XmlInclude(typeof(InstallationStepMkdirImpl))]
    [XmlInclude(typeof(InstallationStep50To60UpgradeImpl))]
    [XmlInclude(typeof(InstallationStepDeleteFileImpl))]
    [XmlInclude(typeof(InstallationStepDeleteDirectoryImpl))]
    [XmlInclude(typeof(InstallationStepUpgradeFormsImpl))]
    [XmlInclude(typeof(InstallationStepUpdateReviewDateImpl))]
    [XmlInclude(typeof(InstallationStepMergePluginDescImpl))]
    [XmlInclude(typeof(InstallationStepUpdatePluginDescImpl))]
    [XmlInclude(typeof(InstallationStepGacInstallImpl))]
    [XmlInclude(typeof(InstallationStepWebApplicationPolicyImpl))]
    [XmlInclude(typeof(InstallationStepDatabaseSetupImpl))]
    [XmlInclude(typeof(InstallationStepDatabaseCommandImpl))]
    [XmlInclude(typeof(InstallationStepReplaceStringImpl))]
    [XmlInclude(typeof(InstallationStepCreateAccountImpl))]
    [XmlInclude(typeof(InstallationStepCreateWebSiteImpl))]
    [XmlInclude(typeof(InstallationStepCreateShortcutImpl))]
    [XmlInclude(typeof(InstallationStepEncryptPasswordImpl))]
    [XmlInclude(typeof(InstallationWebConfigEntryForAdmin))]
    [XmlInclude(typeof(InstallationStepAddWPPackImpl))]
    [XmlInclude(typeof(InstallationStepCopyDirectoryImpl))]
    [XmlInclude(typeof(InstallationStepCopyFileImpl))]
    [XmlInclude(typeof(InstallationStepCustomJSUrlImpl))]
    [XmlInclude(typeof(InstallationStepOnetImpl))]
    [XmlInclude(typeof(InstallationStepWebConfigImpl))]
    [XmlInclude(typeof(InstallationStepAddRegistryValuesImpl))]
    [XmlInclude(typeof(InstallationStepRegistryEditImpl))]
    [XmlInclude(typeof(InstallationStepSpdiscoImpl))]
    [XmlInclude(typeof(InstallationStepCommandLineImpl))]
    [XmlInclude(typeof(InstallationStepZenteVexConfigImpl))]
    [XmlInclude(typeof(InstallationStep10To20UpgradeImpl))]
    [XmlInclude(typeof(InstallationStep30To32UpgradeImpl))]
    [XmlInclude(typeof(InstallationStep40To41UpgradeImpl))]
    [XmlInclude(typeof(InstallationStep5032To5033UpgradeImpl))]
    public class SVInstaller
    {
        // Every entry must implement IInstallationStep; anything else throws InvalidCastException
        // when Install or Uninstall reaches it.
        ArrayList steps;
        ArrayList listeners;
        Object testStep;
        bool executeImmediately;

        public SVInstaller() : this(false)
        {
        }

        public SVInstaller(bool theExecuteImmediately)
        {
            steps = new ArrayList();
            listeners = new ArrayList();
            executeImmediately = theExecuteImmediately;
        }

        public void AddStep(Object theStep)
        {
            // In immediate mode the step runs now and is not added to the list, so later Install
            // or Uninstall calls do not run it.
            if (executeImmediately)
            {
                IInstallationStep step = (IInstallationStep)theStep;
                Console.WriteLine("About to execute the install step '" + step.ToString() + "'.");
                step.Install(Console.Out);
            }
            else
                steps.Add(theStep);
        }

        public Object TestStep
        {
            get { return testStep; }
            set { testStep = value; }
        }


        public ArrayList Steps
        {
            get { return steps; }
            // The setter replaces the whole list, including steps added earlier.
            set { steps = value; }
        }

        public void AddListener(IInstallationListener l)
        {
            listeners.Add(l);
        }

        public void NotifyListeners(int theCurrent, int theTotal)
        {
            foreach (IInstallationListener l in listeners)
                l.StepExecuted(theCurrent, theTotal);
        }
        public void Install(TextWriter theLog)
        {
            int current = 0;
            if (testStep == null)
            {
                // A step that throws ends the loop: later steps do not run and listeners get no
                // call for it.
                foreach (IInstallationStep step in steps)
                {
                    DateTime startTime = System.DateTime.Now;
                    theLog.WriteLine("About to execute the install step '" + step.ToString() + "'.");
                    step.Install(theLog);
                    theLog.WriteLine("Installation step took " + System.DateTime.Now.Subtract(startTime).ToString() + ".");
                    // With three steps, listeners receive (0,3), (1,3) and (2,3).
                    NotifyListeners(current++, steps.Count);
                }
            }
            else
            {
                ((IInstallationStep)testStep).Install(theLog);
            }
        }

        public void Uninstall(TextWriter theLog)
        {
            if (testStep == null)
            {
                int current = 0;
                for (int counter = steps.Count - 1; counter >= 0; counter--)
                {
                    IInstallationStep step = (IInstallationStep)steps[counter];
                    theLog.WriteLine("About to execute the uninstall step '" + step.ToString() + "'.");
                    step.Uninstall(theLog);

                    // DoEvents lets a Windows Forms UI on this thread handle pending messages
                    // between uninstall steps. Install has no such call.
                    Application.DoEvents();
                    Thread.Sleep(10);
                    NotifyListeners(current++, steps.Count);
                }
            }
            else
            {
                ((IInstallationStep)testStep).Uninstall(theLog);
            }
        }

    }
}
