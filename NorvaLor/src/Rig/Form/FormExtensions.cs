namespace NorvaLor.Rig.Form
{
    /// <summary>
    /// A piece of behaviour the form pipeline runs at the stages it names. Any non-abstract subclass
    /// with a public parameterless constructor is found by <see cref="FormRegistry.DiscoveredTypes"/>.
    /// </summary>
    public abstract class FormExtension
    {
        /// <summary>The id the tuning's toggle table switches this extension by.</summary>
        public abstract string Id { get; }
        /// <summary>
        /// A flag set; the registry calls Run only for stages that overlap it, and skips a stage no
        /// active extension names.
        /// </summary>
        public abstract FormStage Stages { get; }
        public abstract void Run(FormStage stage, FormContext ctx);

        /// <summary>Lower runs first; equal orders run by id.</summary>
        public virtual int Order { get { return 0; } }

        /// <summary>
        /// Bind reaches every registered extension, switched on or not, while Reset reaches only
        /// the active ones.
        /// </summary>
        public virtual void Bind(FormContext ctx) { }
        public virtual void Reset(FormContext ctx) { }
    }

    /// <summary>One row of the tuning's toggle table: an extension id and whether it runs.</summary>
    [System.Serializable]
    public class FormToggle
    {
        public bool enabled;
        /// <summary>
        /// Matched to an extension's Id ignoring case; the first row with that id decides.
        /// </summary>
        public string id = "";
    }
}
