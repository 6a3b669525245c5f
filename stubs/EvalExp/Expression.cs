// Stand-in for the EvalExp expression evaluator: evaluates calculation-form expressions through NCalc.
using System;
using System.Collections.Generic;
using System.Globalization;
using NCalc;
using NCalc.Handlers;

namespace EvalExp
{
   // An expression "name:=expr" assigns; the variables last until an expression made with first = true.
   public class Expression
   {
      static readonly Dictionary<string, object> s_Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      // Excel's ROUND (half away from zero), RADIANS and PI; the other functions are NCalc's own
      static readonly Dictionary<string, ExpressionFunction> s_Funcs = new Dictionary<string, ExpressionFunction>(StringComparer.OrdinalIgnoreCase)
      {
         { "ROUND", a => (double)Math.Round(Convert.ToDecimal(a.Evaluate(0)), Convert.ToInt32(a.Evaluate(1)), MidpointRounding.AwayFromZero) },
         { "RADIANS", a => Convert.ToDouble(a.Evaluate(0)) * Math.PI / 180 },
         { "PI", a => Math.PI }
      };

      NCalc.Expression m_Expr;
      string m_Var;

      public List<string> Errors { get; } = new List<string>();

      // first: forget the variables of the expressions before; ignoreCase: NCalc's functions in any letter case (COS, Cos)
      public Expression(string expr, bool first, bool ignoreCase = true)
      {
         if (first) s_Vars.Clear();
         int i = expr.IndexOf(":=");
         if (i > 0)
         {
            m_Var = expr.Substring(0, i).Trim();
            expr = expr.Substring(i + 2);
         }
         var parse = new LogicalExpressionParserOptions { ArgumentSeparator = ArgumentSeparator.Semicolon };
         var eval = new ExpressionEvaluationOptions { IgnoreCaseAtBuiltInFunctions = ignoreCase };
         m_Expr = new NCalc.Expression(expr.Replace("^", "**"), new ExpressionConfiguration(parse, eval, false), new ExpressionContext { Functions = s_Funcs }, CultureInfo.InvariantCulture, null);
         m_Expr.EvaluateParameter += (name, a) => { object v; if (s_Vars.TryGetValue(name, out v)) a.Result = v; };
         if (m_Expr.HasErrors()) Errors.Add(m_Expr.Error.Message);
      }

      // The value (numbers as double), or null with Errors filled.
      public object Eval()
      {
         try
         {
            object v = m_Expr.Evaluate();
            if (v is IConvertible && !(v is string) && !(v is bool)) v = Convert.ToDouble(v);
            if (m_Var != null) s_Vars[m_Var] = v;
            return v;
         }
         catch (Exception e)
         {
            Errors.Add(e.Message);
            return null;
         }
      }
   }
}
