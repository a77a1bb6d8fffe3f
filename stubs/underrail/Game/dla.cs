/*
 * Stand-in for the game's type dla (not the real game): a request to run one of the game's
 * workflows with its arguments, as handed to the workflow runner (d4m).
 */
using TimelapseVertigo.Common;

public class dla
{
    private readonly TimelapseWorkflows workflow;
    private readonly object[] arguments;

    private dla(TimelapseWorkflows workflow, object[] arguments)
    {
        this.workflow = workflow;
        this.arguments = arguments;
    }

    public static dla a(TimelapseWorkflows workflow, params object[] arguments)
    {
        return new dla(workflow, arguments ?? new object[0]);
    }

    /// <summary>The workflow to run.</summary>
    public TimelapseWorkflows a() { return workflow; }

    /// <summary>Its arguments.</summary>
    public object[] b() { return arguments; }
}
