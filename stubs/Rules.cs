// Stand-in for the Windows Workflow rule engine (System.Workflow.Activities.Rules), which no served
// package carries: a condition is parsed against the validation's type with System.Linq.Dynamic.Core.
using System.Collections.Generic;
using System.Linq.Dynamic.Core;

namespace System.Workflow.Activities.Rules
{
    public class RuleValidation
    {
        public RuleValidation(Type thisType)
        {
            ThisType = thisType;
        }

        public Type ThisType { get; }
    }

    public class RuleSet
    {
        public List<Rule> Rules { get; } = new List<Rule>();
    }

    public class Rule
    {
        public Rule(string name, RuleCondition condition)
        {
            Name = name;
            Condition = condition;
        }

        public string Name { get; }
        public RuleCondition Condition { get; }
    }

    public class RuleCondition
    {
        private readonly string expression;

        public RuleCondition(string expression)
        {
            this.expression = expression;
        }

        public bool Evaluate(object thisObject, RuleValidation validation)
        {
            // Parses and compiles the text on every call, as System.Linq.Dynamic.Core syntax,
            // where Windows Workflow evaluates a CodeDom expression instead.
            var lambda = DynamicExpressionParser.ParseLambda(validation.ThisType, typeof(bool), expression);
            return (bool)lambda.Compile().DynamicInvoke(thisObject);
        }

        public override string ToString()
        {
            return expression;
        }
    }
}
