using System;

namespace Brabefen.Actions
{
    /// <summary>The menu path of an action ("Group {order - Group} > order:Text").</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class MenuTextAttribute : Attribute
    {
        public MenuTextAttribute(string menuText)
        {
            MenuText = menuText;
        }

        public string MenuText { get; private set; }
    }

    /// <summary>The manifest resource name of an action's icon.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ImageAttribute : Attribute
    {
        public ImageAttribute(string imageName)
        {
            ImageName = imageName;
        }

        public string ImageName { get; private set; }
    }

    /// <summary>Whether the action runs on a worker thread.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class RunAsyncAttribute : Attribute
    {
        public RunAsyncAttribute(bool runAsync)
        {
            RunAsync = runAsync;
        }

        public bool RunAsync { get; private set; }
    }

    /// <summary>Whether the action can be launched as a job of the job manager.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class LaunchAsJobAttribute : Attribute
    {
        public LaunchAsJobAttribute(bool launchAsJob)
        {
            LaunchAsJob = launchAsJob;
        }

        public bool LaunchAsJob { get; private set; }
    }

    /// <summary>Whether a status dialog follows the action's run.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ShowStatusDialogAttribute : Attribute
    {
        public ShowStatusDialogAttribute(bool showStatusDialog)
        {
            ShowStatusDialog = showStatusDialog;
        }

        public bool ShowStatusDialog { get; private set; }
    }

    /// <summary>Whether the configuration dialog starts from the settings used last time.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class UsesStickySettingsAttribute : Attribute
    {
        public UsesStickySettingsAttribute(bool usesStickySettings)
        {
            UsesStickySettings = usesStickySettings;
        }

        public bool UsesStickySettings { get; private set; }
    }

    /// <summary>Whether the configuration can be applied, cancelled or saved for later (three states).</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class SupportsThreeStateConfigurationAttribute : Attribute
    {
        public SupportsThreeStateConfigurationAttribute(bool supportsThreeState)
        {
            SupportsThreeState = supportsThreeState;
        }

        public bool SupportsThreeState { get; private set; }
    }
}
