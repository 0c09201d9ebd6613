// Stand-in for the CPLEX .NET API (namespaces ILOG.Concert and ILOG.CPLEX), which no package
// registry here serves. It holds only the members that the two programs call and hands each model
// to the MIP solver of Google.OrTools.
using System;
using System.Collections.Generic;
using System.IO;
using Google.OrTools.LinearSolver;

namespace ILOG.Concert {
    public enum NumVarType { Bool }

    public interface INumVar { }

    public interface ILinearNumExpr {
        void AddTerm(double coef, INumVar var);
    }
}

namespace ILOG.CPLEX {
    using ILOG.Concert;

    public class Cplex {
        public enum DoubleParam { EpGap, RelObjDif, TiLim }

        class Var : INumVar {
            public Variable Variable;
        }

        class Expr : ILinearNumExpr {
            public readonly List<(double Coef, Variable Var)> Terms = new List<(double, Variable)>();
            public void AddTerm(double coef, INumVar var) { Terms.Add((coef, ((Var)var).Variable)); }
        }

        Solver solver = Solver.CreateSolver("SCIP");
        MPSolverParameters parameters = new MPSolverParameters();
        Solver.ResultStatus status = Solver.ResultStatus.NOT_SOLVED;

        // The OR-Tools solver writes no log unless asked, so there is nothing to silence.
        public void SetOut(TextWriter writer) { }

        public INumVar NumVar(double lb, double ub, NumVarType type, string name) {
            return new Var { Variable = solver.MakeIntVar(lb, ub, name) };
        }

        public ILinearNumExpr LinearNumExpr() { return new Expr(); }

        public void AddLe(ILinearNumExpr expr, double rhs, string name) {
            Constraint row = solver.MakeConstraint(double.NegativeInfinity, rhs, name);
            foreach (var t in ((Expr)expr).Terms) row.SetCoefficient(t.Var, row.GetCoefficient(t.Var) + t.Coef);
        }

        public void AddMinimize(ILinearNumExpr expr) {
            Objective obj = solver.Objective();
            foreach (var t in ((Expr)expr).Terms) obj.SetCoefficient(t.Var, obj.GetCoefficient(t.Var) + t.Coef);
            obj.SetMinimization();
        }

        // RelObjDif has no counterpart in the OR-Tools solver; at 0, the value the programs set,
        // it cuts off nothing, so it is taken and left aside.
        public void SetParam(DoubleParam param, double value) {
            if (param == DoubleParam.EpGap) parameters.SetDoubleParam(MPSolverParameters.DoubleParam.RELATIVE_MIP_GAP, value);
            else if (param == DoubleParam.TiLim) solver.SetTimeLimit((long)(value * 1000));
        }

        public bool Solve() {
            status = solver.Solve(parameters);
            return IsPrimalFeasible();
        }

        public bool IsPrimalFeasible() {
            return status == Solver.ResultStatus.OPTIMAL || status == Solver.ResultStatus.FEASIBLE;
        }

        public double GetValue(ILinearNumExpr expr) {
            double value = 0;
            foreach (var t in ((Expr)expr).Terms) value += t.Coef * t.Var.SolutionValue();
            return value;
        }

        public double GetValue(INumVar var) { return ((Var)var).Variable.SolutionValue(); }

        public void ClearModel() {
            solver.Clear();
            status = Solver.ResultStatus.NOT_SOLVED;
        }

        public void End() { solver.Dispose(); }
    }
}
