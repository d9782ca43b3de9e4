// Stand-in for the SimHub host's formula engine: the expression text is evaluated by NCalc.
using System;
using Newtonsoft.Json;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;

namespace SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating
{
    /// <summary>A formula as the user typed it.</summary>
    public class ExpressionValue
    {
        public string Expression { get; set; }

        [JsonIgnore]
        public bool ExpressionIsNullOrWhiteSpace => string.IsNullOrWhiteSpace(Expression);
    }
}

namespace SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon
{
    public class NCalcEngineBase
    {
        /// <summary>Returns the formula's result; a formula that fails to parse or evaluate throws.</summary>
        public object ParseValue(ExpressionValue expression, Func<string> context) =>
            new NCalc.Expression(expression.Expression).Evaluate();
    }
}
