/*
 * Holds a flag and a result for a fluent When/Then chain. Execute passes a non-null result to the
 * optional callback, then returns it, or null when nothing was chosen.
 */
using System;

namespace Syridor.Chameleon.Shared.Utils.DecisionMaker;

public class DecisionMaker
{
    public bool _shouldExecute;
    public object _result;
    
    public static DecisionMaker GetInstance()
    {
        return new DecisionMaker
        {
            _shouldExecute = false,
            _result = null
        };
    }

    public object Execute(Action<object> preAction = null)
    {
        if(preAction != null && _result != null)
            preAction(_result);

        return _result;
    }
}
