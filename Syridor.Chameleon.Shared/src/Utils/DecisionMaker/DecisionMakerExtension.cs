/*
 * When overwrites the flag, and Then stores its value only while the latest When was true. So
 * When(false).Then(a).When(true).Then(b) yields b, and a later true pair overwrites an earlier
 * result.
 */
namespace Syridor.Chameleon.Shared.Utils.DecisionMaker;

public static class DecisionMakerExtension
{
    public static DecisionMaker When(this DecisionMaker decisionMaker, bool condition)
    {
        decisionMaker._shouldExecute = condition;
        return decisionMaker;
    }

    public static DecisionMaker Then(this DecisionMaker decisionMaker, object result)
    {
        if (decisionMaker._shouldExecute)
            decisionMaker._result = result;
        
        return decisionMaker;
    }
}
