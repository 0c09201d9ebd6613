/*
 * Searches, within an attacker's budget, for the capacity-cut plan that makes a capacitated
 * customer-assignment problem most expensive, using a three-pass grid search. Main reads one
 * instance from a tab-separated text file and enumerates cut fractions for nine facilities on a
 * coarse grid over [0, 1]. It then searches twice more on finer grids inside a shrinking box
 * around the best plan found so far. Each plan that spends its budget to within one grid step is
 * scored by SolveThirdLevel, which solves a CPLEX binary program that assigns customers to the
 * reduced capacities or leaves them unserved at a per-unit penalty. The best plan lives in S, with
 * its score in S[0], and carries across the passes, while solver time is summed in the single slot
 * of ElapsetimeArray. Finally the best plan is solved again through SolveThirdLevel2 to recover
 * the assignment, and the results are appended to a summary file and a log file.
 */
using System;
using System.IO;
using ILOG.Concert;
using ILOG.CPLEX;

namespace GS_m9 {
    class Program {
        /// <summary>
        /// Expects four arguments: the data file path and the three grid steps. Returns -1 on a
        /// wrong argument count, a missing file or steps out of order, and 0 after both output
        /// files are written.
        /// </summary>
        static int Main(string[] args) {

            /////STEP 1: Initializations
            //Input file name and path
            string TestDataFile;
            //Lambdas
            double[] lambda = new double[4];
            // Loop counters reused by every reading loop, grid pass and report loop; the nested
            // grid loops use the arrays p, q and r instead, so these are free inside them.
            int i, j, k;
            //Elapsed time variables
            TimeSpan[] ElapsetimeArray = new TimeSpan[1];                        
            // Wall-clock start of the whole run, used only for the Run Duration figure.
            DateTime StartingTime;
            // Stays zero in Main: TimeSpan is a struct passed by value, so the solver methods add
            // to their own copy, and only ElapsetimeArray[0] carries the sum back.
            TimeSpan Elapsetime;
            //File input
            string line;
            // Amax is the budget that the k1-weighted cut sums are compared against, and Dmax is
            // the per-unit penalty the solver charges for demand left unassigned; both are read as
            // integers.
            int Amax, Dmax, ni, nj;
            double[] a; // demand for customers
            double[] p, q, r; // attack vectors of steps 1, 2 and 3
            double[] S; // best attack found, S[0] holds its objective value
            // Row index is the pass number 1 to 3 and column index is the facility 1 to nj, so row
            // 0 and column 0 go unused.
            double[,] xu_temp;
            double[,] xl_temp;
            // Facility coordinates, 0-based, used only to build the distance matrix c.
            double[] ux;
            double[] uy;
            double[] cx;
            double[] cy;
            // Distance from customer (first index) to facility (second index), both 0-based.
            double[,] c;
            double[] f; // capacities of candidate facilities
            double[] k1; // attacker's unit cost of reducing the capacity of facility j
            // Per-customer transport cost per unit of demand per unit of distance, as it
            // multiplies d[i] * c[i, j] in the objective.
            double[] sc;            

            ////////////////////////////////////////////
            // Get the arguments
            /////Args[]            
            if(args.Length != 4)
            {
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                Console.WriteLine("! Please enter the correct arguments                         !");
                Console.WriteLine("! Usage: DS_m# <inputfile> <Lambda-1> <Lambda-2> <Lambda-3>  !");
                Console.WriteLine("!                                                            !");
                Console.WriteLine("! Program will abort now.                                    !");
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                return -1;
            }
            // The path is kept as given; besides opening the file it becomes the prefix of the log
            // line.
            TestDataFile = args[0];
            if (!File.Exists(TestDataFile))
            {
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                Console.WriteLine("! Input file \"{0}\" not found.  !", TestDataFile);
                Console.WriteLine("! Program will abort now.        !");
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                return -1;
            }
            // Slot 0 of lambda is unused so that lambda[1..3] line up with the pass numbers;
            // Double.Parse reads with the current culture's decimal separator.
            lambda[1] = Double.Parse(args[1]);
            lambda[2] = Double.Parse(args[2]);
            lambda[3] = Double.Parse(args[3]);
            // The steps run in order lambda_1, lambda_2, lambda_3, each on a finer grid inside a
            // box built from the step before, so the steps must shrink; lambda_1 <= 1 keeps at
            // least one value in [0, 1].
            if (!(lambda[1] <= 1 && lambda[1] > lambda[2] && lambda[2] > lambda[3] && lambda[3] > 0)) {
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                Console.WriteLine("! Usage:                                      !");
                Console.WriteLine("! 1 >= lambda_1 > lambda_2 > lambda_3 > 0     !");
                Console.WriteLine("!                                             !");
                Console.WriteLine("! Program will abort now.                     !");
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                return -1;
            }
            
            /////Initialization
            ElapsetimeArray[0]=TimeSpan.Zero;
            // Taken after argument checks, so Run Duration includes file reading, all three passes
            // and the final solve.
            StartingTime = DateTime.Now;
            Elapsetime=TimeSpan.Zero;
          
            // The reader depends on an exact line layout: each data block is preceded by a fixed
            // number of label lines that are read and discarded.
            StreamReader testdatafile = new StreamReader(TestDataFile);
            // Four label lines precede the scalars; after that, each of Amax, ni, nj and Dmax sits
            // on its own line with one label line between them.
            for (i = 0; i < 4; i++) {
                line = testdatafile.ReadLine();
            }
            // Convert.ToInt32 throws on a non-integer budget, so the file must store Amax as a
            // whole number.
            Amax = Convert.ToInt32(testdatafile.ReadLine());
            line = testdatafile.ReadLine();
            ni = Convert.ToInt32(testdatafile.ReadLine());
            line = testdatafile.ReadLine();
            nj = Convert.ToInt32(testdatafile.ReadLine());
            line = testdatafile.ReadLine();
            Dmax = Convert.ToInt32(testdatafile.ReadLine());
            // Attack vectors are 1-based over facilities with slot 0 reserved for the plan's
            // objective value, hence the size nj + 1.
            p = new double[nj + 1];
            q = new double[nj + 1];
            r = new double[nj + 1];
            S = new double[nj + 1];
            // Four rows so that pass numbers 1 to 3 index the bounds directly.
            xu_temp = new double[4, nj + 1];
            xl_temp = new double[4, nj + 1];
            S[0] = 0;
            // Four label lines sit between Dmax and the demand rows.
            for (i = 0; i < 4; i++) {
                line = testdatafile.ReadLine();
            }
            // Customer and facility data stay 0-based, while k1 and the attack vectors are
            // 1-based; the solver bridges this with S[j + 1].
            a = new double[ni];
            ux = new double[nj];
            uy = new double[nj];
            cx = new double[ni];
            cy = new double[ni];
            c = new double[ni, nj];
            f = new double[nj];
            // Filled from index 1 so that k1[j] pairs with p[j], q[j], r[j] and S[j]; k1[0] stays
            // 0.
            k1 = new double[nj + 1];
            sc = new double[ni];
            for (i = 0; i < ni; i++) //Read customers' demand
            {                
                line =testdatafile.ReadLine();                
                // Each row is tab-separated with an index in column 0 and the value in column 1;
                // column 0 is still parsed, so a non-numeric index throws FormatException, and a
                // row with fewer fields throws IndexOutOfRangeException.
                string[] Temp= line.Split('\t');
                Double[] temp = new Double[2];
                for (j = 0; j < 2; j++) temp[j] = Double.Parse(Temp[j]);
                a[i] = temp[1];
            }
            // Eight label lines separate the demand block from the facility coordinates.
            for (i = 0; i < 8; i++) {
                line = testdatafile.ReadLine();
            }
            for (i = 0; i < nj; i++) //Read candidate locations
            {
                line = testdatafile.ReadLine();
                string[] Temp = line.Split('\t');
                Double[] temp = new Double[3];
                for (j = 0; j < 3; j++) temp[j] = Double.Parse(Temp[j]);
                ux[i] = temp[1];
                uy[i] = temp[2];                
            }
            for (i = 0; i < 8; i++) {
                line = testdatafile.ReadLine();
            }
            for (i = 0; i < ni; i++) //Read customer locations
            {
                line = testdatafile.ReadLine();
                string[] Temp = line.Split('\t');
                Double[] temp = new Double[3];
                for (j = 0; j < 3; j++) temp[j] = Double.Parse(Temp[j]);
                cx[i] = temp[1];
                cy[i] = temp[2];                
            }
            // Every customer-facility pair is computed once here, before any solve, so the solver
            // only reads c.
            for (i = 0; i < nj; i++) {
                for (j = 0; j < ni; j++) {
                    // For example, a customer at (0, 0) and a facility at (3, 4) are 5 apart.
                    c[j, i] = Math.Sqrt(Math.Pow(cx[j] - ux[i], 2) + Math.Pow(cy[j] - uy[i], 2)); //Calculate and record the euclidean distance between candidate facility location i and customer demand point j
                }
            }
            for (i = 0; i < 3; i++) {
                line = testdatafile.ReadLine();
            }
            for (i = 0; i < nj; i++) //Read capacities of candidate facilities
            {
                line = testdatafile.ReadLine();
                string[] Temp= line.Split('\t');
                Double[] temp = new Double[2];
                for (j = 0; j < 2; j++) temp[j] = Double.Parse(Temp[j]);
                f[i] = temp[1];               
            }
            for (i = 0; i < 4; i++) {
                line = testdatafile.ReadLine();
            }
            // Unit cut costs are read in facility order, and a plan's cost is the sum of k1[j]
            // times its cut fraction.
            for (i = 1; i <= nj; i++) //Read unit capacity reduction cost
            {
                line = testdatafile.ReadLine();
                string[] Temp= line.Split('\t');
                Double[] temp = new Double[2];
                for (j = 0; j < 2; j++) temp[j] = Double.Parse(Temp[j]);
                k1[i] = temp[1];
            }
            for (i = 0; i < 3; i++) {
                line = testdatafile.ReadLine();
            }
            for (i = 0; i < ni; i++) //Read unit transportation cost
            {
                line = testdatafile.ReadLine();
                string[] Temp= line.Split('\t');
                Double[] temp = new Double[2];
                for (j = 0; j < 2; j++) temp[j] = Double.Parse(Temp[j]);
                sc[i] = temp[1];
            }
            // All input is held in memory from here on, so the file is not needed again.
            testdatafile.Close();
            
            // Printing sc[1] requires at least two customers.
            Console.WriteLine("e_tot (Attacker's budget)   = " + Amax);
            Console.WriteLine("ni   (no. of customers)     = " + ni);
            Console.WriteLine("nj   (no. of facilities)    = " + nj);
            Console.WriteLine("c[1] (unit trans. cost)     = " + sc[1]);
            Console.WriteLine("c_p  (unit outsourcing cost)= " + Dmax);

            // Slot 0 is unused; slots 1 to 9 are overwritten on every loop iteration, so no reset
            // between passes is needed.
            double[] CumulativeAttackCost = new double[nj + 1]; // cumulative attack cost of the facilities considered so far
            // Filled only by the final SolveThirdLevel2 call; each entry is the solved value of
            // the binary that assigns customer i to facility j.
            double[,] xu = new double[ni, nj];

            // Counts solver calls made by the three passes; the final recovery solve is not
            // counted.
            int CplexAttemptNum=0;
            
            Console.WriteLine("*******Step 1:********");
            // Pass 1 covers the full range 0 to 1 for every facility. The nine nested levels read
            // p[1] to p[9], so nj must be at least 9, and any facility past the ninth keeps a cut
            // of 0.
            for (i = 1; i <= nj; i++) { // Initial bounds of the search space
                xl_temp[1, i] = 0;
                xu_temp[1, i] = 1;
            }
            // Each loop variable starts one step below its lower bound and is increased before use
            p[1] = xl_temp[1, 1] - lambda[1];
            // A level stops after the first value that is not below its upper bound. With lambda_1
            // = 0.5, p[1] goes from -0.5 to 0, then to 0.5, then to 1.0, and 1.0 < 1 fails, so the
            // values tried are 0, 0.5 and 1.
            while (p[1] < xu_temp[1, 1]) {
                p[1] = p[1] + lambda[1];
                // CumulativeAttackCost[k] holds the cost of cuts 1..k, so each level adds one term to its
                // parent's sum and the outer levels are not summed again.
                CumulativeAttackCost[1] = p[1] * k1[1];
                // Each inner level restarts from its own lower bound on every new value of the
                // level above it.
                p[2] = xl_temp[1, 2] - lambda[1];
                while (p[2] < xu_temp[1, 2]) {
                    p[2] = p[2] + lambda[1];
                    CumulativeAttackCost[2] = CumulativeAttackCost[1] + p[2] * k1[2];
                    p[3] = xl_temp[1, 3] - lambda[1];
                    while (p[3] < xu_temp[1, 3]) {
                        p[3] = p[3] + lambda[1];
                        CumulativeAttackCost[3] = CumulativeAttackCost[2] + p[3] * k1[3];
                        p[4] = xl_temp[1, 4] - lambda[1];
                        while (p[4] < xu_temp[1, 4]) {
                            p[4] = p[4] + lambda[1];
                            CumulativeAttackCost[4] = CumulativeAttackCost[3] + p[4] * k1[4];
                            p[5] = xl_temp[1, 5] - lambda[1];
                            while (p[5] < xu_temp[1, 5]) {
                                p[5] = p[5] + lambda[1];
                                CumulativeAttackCost[5] = CumulativeAttackCost[4] + p[5] * k1[5];
                                p[6] = xl_temp[1, 6] - lambda[1];
                                while (p[6] < xu_temp[1, 6]) {
                                    p[6] = p[6] + lambda[1];
                                    CumulativeAttackCost[6] = CumulativeAttackCost[5] + p[6] * k1[6];
                                    p[7] = xl_temp[1, 7] - lambda[1];
                                    while (p[7] < xu_temp[1, 7]) {
                                        p[7] = p[7] + lambda[1];
                                        CumulativeAttackCost[7] = CumulativeAttackCost[6] + p[7] * k1[7];
                                        p[8] = xl_temp[1, 8] - lambda[1];
                                        while (p[8] < xu_temp[1, 8]) {
                                            p[8] = p[8] + lambda[1];
                                            CumulativeAttackCost[8] = CumulativeAttackCost[7] + p[8] * k1[8];
                                            p[9] = xl_temp[1, 9] - lambda[1];
                                            while (p[9] < xu_temp[1, 9]) {
                                                p[9] = p[9] + lambda[1];
                                                CumulativeAttackCost[9] = CumulativeAttackCost[8] + p[9] * k1[9];
                                                // Only the full nine-term cost is tested against the
                                                // budget; outer levels run on even when their
                                                // partial sum is already over Amax.
                                                if (CumulativeAttackCost[9] <= Amax) {
                                                    // Sentinel start for the minimum. If every cut has
                                                    // reached 1, it stays at 1e11, the test below
                                                    // normally fails, and the plan is scored.
                                                    double MinimumCj = 100000000000.0;
                                                    for (k = 1; k <= nj; k++) {
                                                        if (p[k] < 1 && k1[k] < MinimumCj) {
                                                            MinimumCj = k1[k];
                                                        }
                                                    }
                                                    // Skips plans that could still afford one more step
                                                    // on the cheapest facility not fully cut, so only
                                                    // plans near the budget limit are scored. For
                                                    // example, with Amax 100, cost 80 and lambda 0.5, a
                                                    // cheapest k1 of 30 gives 95 and is skipped, while a
                                                    // k1 of 50 gives 105 and is scored. The skip only
                                                    // moves to the next, costlier p[9].
                                                    if ((CumulativeAttackCost[9] + lambda[1] * MinimumCj) <= Amax) continue;
                                                    // p is passed whole; the solver reads only slots 1
                                                    // to nj, so the old value in p[0] does not matter
                                                    // before it is overwritten with the new score.
                                                    p[0] = Cal_OFV(p, nj, ni, a, c, f, sc, Dmax, Elapsetime, ElapsetimeArray);
                                                    // Strict comparison keeps the earliest plan on ties.
                                                    // Because S[0] starts at 0, a score of 0 or the
                                                    // infeasible sentinel never replaces it.
                                                    if (p[0] > S[0]) {
                                                        for (k = 0; k <= nj; k++) {
                                                            S[k] = p[k];
                                                        }
                                                    }
                                                    // Counted after scoring whether or not the plan
                                                    // improved S.
                                                    CplexAttemptNum++;
                                                }
                                                else break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            Console.WriteLine("\n**********Step 2:**********");            
            // The pass-2 box is centred on the best pass-1 plan with half-width lambda_1, clipped
            // to [0, 1]. For example, with S[i] = 0.5, lambda_1 = 0.5 and lambda_2 = 0.25, the box
            // is [0, 1] and the values are 0, 0.25, 0.5, 0.75 and 1. If S is still all zeros, each
            // box is [0, lambda_1].
            for (i = 1; i <= nj; i++) {
                // The bounds are fixed before the pass starts, so improvements to S during pass 2
                // do not move this box.
                xl_temp[2, i] = S[i] - lambda[1];
                if (xl_temp[2, i] < 0) xl_temp[2, i] = 0;
                xu_temp[2, i] = S[i] + lambda[1];
                if (xu_temp[2, i] > 1) xu_temp[2, i] = 1;
            }
            // Same enumeration, pruning and scoring as pass 1, run on q with step lambda_2.
            q[1] = xl_temp[2, 1] - lambda[2];
            while (q[1] < xu_temp[2, 1]) {
                q[1] = q[1] + lambda[2];
                CumulativeAttackCost[1] = q[1] * k1[1];
                q[2] = xl_temp[2, 2] - lambda[2];
                while (q[2] < xu_temp[2, 2]) {
                    q[2] = q[2] + lambda[2];
                    CumulativeAttackCost[2] = CumulativeAttackCost[1] + q[2] * k1[2];
                    q[3] = xl_temp[2, 3] - lambda[2];
                    while (q[3] < xu_temp[2, 3]) {
                        q[3] = q[3] + lambda[2];
                        CumulativeAttackCost[3] = CumulativeAttackCost[2] + q[3] * k1[3];
                        q[4] = xl_temp[2, 4] - lambda[2];
                        while (q[4] < xu_temp[2, 4]) {
                            q[4] = q[4] + lambda[2];
                            CumulativeAttackCost[4] = CumulativeAttackCost[3] + q[4] * k1[4];
                            q[5] = xl_temp[2, 5] - lambda[2];
                            while (q[5] < xu_temp[2, 5]) {
                                q[5] = q[5] + lambda[2];
                                CumulativeAttackCost[5] = CumulativeAttackCost[4] + q[5] * k1[5];
                                q[6] = xl_temp[2, 6] - lambda[2];
                                while (q[6] < xu_temp[2, 6]) {
                                    q[6] = q[6] + lambda[2];
                                    CumulativeAttackCost[6] = CumulativeAttackCost[5] + q[6] * k1[6];
                                    q[7] = xl_temp[2, 7] - lambda[2];
                                    while (q[7] < xu_temp[2, 7]) {
                                        q[7] = q[7] + lambda[2];
                                        CumulativeAttackCost[7] = CumulativeAttackCost[6] + q[7] * k1[7];
                                        q[8] = xl_temp[2, 8] - lambda[2];
                                        while (q[8] < xu_temp[2, 8]) {
                                            q[8] = q[8] + lambda[2];
                                            CumulativeAttackCost[8] = CumulativeAttackCost[7] + q[8] * k1[8];
                                            q[9] = xl_temp[2, 9] - lambda[2];
                                            while (q[9] < xu_temp[2, 9]) {
                                                q[9] = q[9] + lambda[2];
                                                CumulativeAttackCost[9] = CumulativeAttackCost[8] + q[9] * k1[9];
                                                // When the cost exceeds Amax, the else branch below
                                                // ends only the q[9] level, as in pass 1.
                                                if (CumulativeAttackCost[9] <= Amax) {
                                                    double MinimumCj = 100000000000.0;
                                                    for (k = 1; k <= nj; k++) {
                                                        if (q[k] < 1 && k1[k] < MinimumCj) {
                                                            MinimumCj = k1[k];
                                                        }
                                                    }
                                                    // The threshold uses lambda_2, so a plan must now
                                                    // come within one finer step of the budget before it
                                                    // is skipped.
                                                    if ((CumulativeAttackCost[9] + lambda[2] * MinimumCj) <= Amax) continue;
                                                    q[0] = Cal_OFV(q, nj, ni, a, c, f, sc, Dmax, Elapsetime, ElapsetimeArray);
                                                    if (q[0] > S[0]) {
                                                        for (k = 0; k <= nj; k++) {
                                                            S[k] = q[k];
                                                        }
                                                    }
                                                    CplexAttemptNum++;
                                                }
                                                else break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            Console.WriteLine("\n**********Step 3:**********");
            for (i = 1; i <= nj; i++) {
                // Step 3 narrows the box to half-width lambda_2 around the best plan so far and
                // uses step lambda_3, which is why the lambdas must strictly decrease as checked
                // at startup.
                xl_temp[3, i] = S[i] - lambda[2];
                if (xl_temp[3, i] < 0) xl_temp[3, i] = 0;
                xu_temp[3, i] = S[i] + lambda[2];
                if (xu_temp[3, i] > 1) xu_temp[3, i] = 1;
            }
            // For example, with S[i] = 0.25, lambda_2 = 0.25 and lambda_3 = 0.125, the box is [0,
            // 0.5] and r[i] takes 0, 0.125, 0.25, 0.375 and 0.5.
            r[1] = xl_temp[3, 1] - lambda[3];
            while (r[1] < xu_temp[3, 1]) {
                r[1] = r[1] + lambda[3];
                CumulativeAttackCost[1] = r[1] * k1[1];
                r[2] = xl_temp[3, 2] - lambda[3];
                while (r[2] < xu_temp[3, 2]) {
                    r[2] = r[2] + lambda[3];
                    CumulativeAttackCost[2] = CumulativeAttackCost[1] + r[2] * k1[2];
                    r[3] = xl_temp[3, 3] - lambda[3];
                    while (r[3] < xu_temp[3, 3]) {
                        r[3] = r[3] + lambda[3];
                        CumulativeAttackCost[3] = CumulativeAttackCost[2] + r[3] * k1[3];
                        r[4] = xl_temp[3, 4] - lambda[3];
                        while (r[4] < xu_temp[3, 4]) {
                            r[4] = r[4] + lambda[3];
                            CumulativeAttackCost[4] = CumulativeAttackCost[3] + r[4] * k1[4];
                            r[5] = xl_temp[3, 5] - lambda[3];
                            while (r[5] < xu_temp[3, 5]) {
                                r[5] = r[5] + lambda[3];
                                CumulativeAttackCost[5] = CumulativeAttackCost[4] + r[5] * k1[5];
                                r[6] = xl_temp[3, 6] - lambda[3];
                                while (r[6] < xu_temp[3, 6]) {
                                    r[6] = r[6] + lambda[3];
                                    CumulativeAttackCost[6] = CumulativeAttackCost[5] + r[6] * k1[6];
                                    r[7] = xl_temp[3, 7] - lambda[3];
                                    while (r[7] < xu_temp[3, 7]) {
                                        r[7] = r[7] + lambda[3];
                                        CumulativeAttackCost[7] = CumulativeAttackCost[6] + r[7] * k1[7];
                                        r[8] = xl_temp[3, 8] - lambda[3];
                                        while (r[8] < xu_temp[3, 8]) {
                                            r[8] = r[8] + lambda[3];
                                            CumulativeAttackCost[8] = CumulativeAttackCost[7] + r[8] * k1[8];
                                            r[9] = xl_temp[3, 9] - lambda[3];
                                            while (r[9] < xu_temp[3, 9]) {
                                                r[9] = r[9] + lambda[3];
                                                CumulativeAttackCost[9] = CumulativeAttackCost[8] + r[9] * k1[9];
                                                if (CumulativeAttackCost[9] <= Amax) {
                                                    double MinimumCj = 100000000000.0;
                                                    for (k = 1; k <= nj; k++) {
                                                        if (r[k] < 1 && k1[k] < MinimumCj) {
                                                            MinimumCj = k1[k];
                                                        }
                                                    }
                                                    // With the smallest step lambda_3, the skip rule is
                                                    // at its tightest, so more plans close to the budget
                                                    // get scored here.
                                                    if ((CumulativeAttackCost[9] + lambda[3] * MinimumCj) <= Amax) continue;
                                                    r[0] = Cal_OFV(r, nj, ni, a, c, f, sc, Dmax, Elapsetime, ElapsetimeArray);
                                                    // S keeps the overall best across all three passes,
                                                    // since this comparison is against the score carried
                                                    // in from passes 1 and 2.
                                                    if (r[0] > S[0]) {
                                                        for (k = 0; k <= nj; k++) {
                                                            S[k] = r[k];
                                                        }
                                                    }
                                                    CplexAttemptNum++;
                                                }
                                                else break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            StreamWriter sw;
            // Opened in append mode, relative to the working directory, so each run adds a block
            // to the same file.
            sw = new StreamWriter("Run Summary.txt", true);
            sw.WriteLine(" ");
            
            Console.Write("/////////////////// SOLUTION RESULTS /////////////////////\n");
            Console.WriteLine("__________________________________________________________");
            Console.WriteLine("");
            
            DateTime EndingTime = DateTime.Now;

            Console.WriteLine("Run Termination Time            : " + EndingTime);
            
            double[] temp_runtime = new double[2];
            // These times count seconds since midnight, so a run that crosses midnight gets one
            // day added.
            temp_runtime[0] = StartingTime.Hour * 3600 + StartingTime.Minute * 60 + StartingTime.Second + (StartingTime.Millisecond / 1000.0);
            temp_runtime[1] = EndingTime.Hour * 3600 + EndingTime.Minute * 60 + EndingTime.Second + (EndingTime.Millisecond / 1000.0);

            double Runsec = temp_runtime[1] - temp_runtime[0];
            if (Runsec < 0) Runsec += 24 * 3600;
            // Converts the summed solver time to seconds from its hour, minute, second and
            // millisecond parts; for example, 1 min 2.5 s gives 62.5.
            double Plansec = ElapsetimeArray[0].Hours * 3600 + ElapsetimeArray[0].Minutes * 60 + ElapsetimeArray[0].Seconds + (ElapsetimeArray[0].Milliseconds / 1000.0);
           
            Console.WriteLine("Run Duration                    : " + Runsec.ToString("#0") + " sec.");
            Console.WriteLine("CPU time consumed by Cplex calls: " + Plansec.ToString("#0") + " sec.");
            // The "#0" format rounds to a whole number for display only.
            Console.WriteLine("Best Obj Val                    : " + S[0].ToString("#0") + " TL.");
            Console.WriteLine("__________________________________________________________");
            Console.WriteLine("\n");

            sw.WriteLine("//////////////////////SOLUTION RESULTS////////////////////////\n");
            sw.WriteLine("________________________________________________________________");
            sw.WriteLine("DataSet             :\t" + TestDataFile);
            sw.WriteLine("Run Termination Time:\t" + EndingTime);
            sw.WriteLine("");
            sw.WriteLine("e_tot (Attacker's budget)   : " + Amax);
            sw.WriteLine("ni   (no. of customers)     : " + ni);
            sw.WriteLine("nj   (no. of facilities)    : " + nj);
            sw.WriteLine("c[1] (unit trans. cost)     : " + sc[1]);
            sw.WriteLine("c_p  (unit outsourcing cost): " + Dmax);
            sw.WriteLine("");
            sw.WriteLine("Best Obj Val                     = " + S[0].ToString("#0") + " TL.");
            sw.WriteLine("Run Duration                     = " + Runsec.ToString("#0") + " sec.");
            sw.WriteLine("CPU time consumed by Cplex calls = " + Plansec.ToString("#0") + " sec.");
            sw.WriteLine("Number of CPLEX calls            = " + CplexAttemptNum);
            sw.WriteLine("________________________________________________________________");
            // Writes the winning cut fraction for every facility 1 to nj, including any past the
            // ninth, which stay 0.
            for (i = 1; i <= nj; i++)
            {
                sw.WriteLine(" S["+i+"] =\t"+S[i]);
            }


            // CapSum is the total facility capacity, and th first holds the capacity removed by S
            // before being turned into a percentage.
            double nsum = 0, CapSum = 0;
            double Y = 0,th=0;
            double YperA = 0;
            // Starts at every customer and loses one for each customer the final solve assigns,
            // leaving the number left unserved.
            int n_outsources = ni;
            // Cuts the log prefix at the first ".txt"; for example, "data/inst1.txt" gives
            // "data/inst1", and a name without ".txt" is used whole.
            int o = TestDataFile.IndexOf(".txt");
            if (o < 0) o = TestDataFile.Length;


            //Solve the third level again at the best attack to obtain the assignment decisions
            Cal_OFV2(S, nj, ni, a, c, f, sc, Dmax, Elapsetime, ElapsetimeArray, xu);                    


            // Total demand, used for the demand ratios and the outsourcing cost below.
            for (i = 0; i < ni; i++) {
                nsum += a[i];
            }
            // Sums capacity and cut-weighted capacity over facilities 1 to nj.
            for (j = 1; j <= nj; j++) {
                // Capacities are stored 0-based and cuts 1-based, so facility j pairs f[j - 1]
                // with S[j].
                CapSum += f[j - 1];
                th += S[j] * f[j - 1];
            }
            // th becomes the capacity cut by S as a percentage of the total capacity; the check
            // avoids dividing by zero when every capacity is 0.
            if (CapSum > 0) th = 100 * th / CapSum;

            // Convert.ToInt16 rounds each solver value to the nearest integer, so 0.9999999 counts
            // as assigned. Each customer has at most one facility in the model, so it adds its
            // demand and decrements the count at most once. If the final solve was infeasible, xu
            // stays all zeros and every customer counts as unserved.
            for (i = 0; i < ni; i++) {
                for (j = 0; j < nj; j++) {
                    if (Convert.ToInt16(xu[i, j]) == 1) {
                        Y += a[i];
                        n_outsources--;
                    }
                }
            }
            sw.WriteLine("");
            // Yprime is the demand left unassigned by the final solve.
            double Yprime = nsum - Y;
            // Total demand as a percentage of total capacity; for example, demand 80 against
            // capacity 100 gives 80%. With CapSum 0, the double division gives infinity or NaN
            // instead of throwing.
            double Cperc = (100 * nsum) / CapSum;
            // Charges every unserved unit the same Dmax penalty that the solver's objective uses.
            double YoutCost = Yprime * Dmax;
            // Percentage of demand left unserved; for example, 150 served out of 200 gives 25%.
            YperA = 100 - 100 * (Y / nsum);
            sw.WriteLine("Capacity Tightness             = "+Cperc.ToString("#0.0")+"%");
            sw.WriteLine("Total demand                   = " + nsum);
            sw.WriteLine("Outsourced Demand Ratio        = " + YperA.ToString("#0.0") + "%");
            sw.WriteLine("No. outsourced customers       = "+n_outsources);
            sw.WriteLine("Cost of outsourcing            = "+YoutCost);
            sw.WriteLine("Total budget of the attacker   = "+Amax);
            // Budget actually spent by the best plan, the same k1-weighted sum the passes compare
            // against Amax.
            double nsum2 = 0;
            for (j = 1; j <= nj; j++)
            {
                nsum2 += k1[j] * S[j];
            }
            // Spent budget as a percentage of Amax; because nsum2 is a double, the division is not
            // integer division.
            double consumed = (100 * nsum2) / Amax;
            sw.WriteLine("Budget used by the attacker    = " + nsum2.ToString("#0"));
            sw.Close();

            // One appended line per run, in a file named after nj, for example "Logfile-m9.log".
            StreamWriter sw2 = new StreamWriter("Logfile-m" + nj + ".log", true);
            // The fields are written space-separated in a fixed order, so any tool that reads the
            // log depends on this order.
            sw2.Write(TestDataFile.Substring(0, o) + " ");
            sw2.Write("{0} {1} Budget= {2} CPU_Cplex= {3} No_Cplex= {4} CPU_tot= {5} AttObj= {6} ", 
                nj,ni,Amax,Plansec.ToString("#0"), CplexAttemptNum, Runsec.ToString("#0"),S[0].ToString("#0"));
            sw2.Write("OutsrcCost= {0} #Outsrc= {1} %Outsrc= {2} %BudgetUsed= {3} ", YoutCost, n_outsources,
                YperA.ToString("#0.0"), consumed.ToString("#0.0"));
            sw2.Write("%DestrCap= {0}",th.ToString("#0.0"));
            sw2.WriteLine(" Lambda_1= {0} Lambda_2 = {1} Lambda_3 = {2}", lambda[1], lambda[2], lambda[3]);
            sw2.Close();
            return 0;
        }

        /// <summary>
        /// Forwards to SolveThirdLevel with the arguments reordered; S is the 1-based cut vector
        /// and d is the customer demand.
        /// </summary>
        static double Cal_OFV(double[] S, int nj, int ni, double[] d, double[,] c, double[] f, double[] sc, int Dmax,
                                  TimeSpan Elapsetime, TimeSpan[] ElapsetimeArray)
        {
            return SolveThirdLevel(nj, ni, S, d, c, f, sc, Dmax, Elapsetime, ElapsetimeArray);
        }
        /// <summary>
        /// Returns the defender's least total cost under cut plan S: transport cost for the
        /// customers it serves plus Dmax per unit of demand it leaves unserved. Returns -999999999
        /// when CPLEX finds no feasible solution.
        /// </summary>
        static double SolveThirdLevel(int nj, int ni, double[] S, double[] d, double[,] c, double[] f, double[] sc, int Dmax
                                    ,TimeSpan Elapsetime,TimeSpan [] ElapsetimeArray)
        {
            int i, j;
            // Constraint names only label rows inside the solver; nothing below reads them back.
            string[] name = new string[nj];
            string[] name2 = new string[ni];        
            for (i = 0; i < ni; i++) {
                name2[i] = "Cons-2[" + i + "]";
            }        
            for (j = 0; j < nj; j++) {
                name[j] = "Cons-1[" + j + "]";
            }
            // A fresh solver object is built for every plan and released with End on both return
            // paths, so no model state carries between calls.
            Cplex cplex = new Cplex();            
            // Passing null turns off the solver's log output, keeping the console clear during
            // thousands of solves.
            cplex.SetOut(null);            
            INumVar[,] v = new INumVar[ni, nj];
            for (i = 0; i < ni; i++) {
                for (j = 0; j < nj; ++j) {
                    // Binary variable that is 1 when customer i is served by facility j.
                    v[i, j] = cplex.NumVar(0.0, 1.0, NumVarType.Bool, "V" + i + "" + j);                    
                }
            }            
            ILinearNumExpr[] exp = new ILinearNumExpr[nj];
            for (j = 0; j < nj; ++j) {
                exp[j] = cplex.LinearNumExpr();
                for (i = 0; i < ni; i++) {
                    exp[j].AddTerm(d[i], v[i, j]);
                }
                // Capacity left after the cut bounds the demand a facility can serve; for example,
                // f = 100 with S = 0.25 leaves 75. S is read at j + 1 because cuts are 1-based.
                cplex.AddLe(exp[j], f[j] * (1 - S[(j + 1)]), name[j]);               
            }            
            ILinearNumExpr[] exp2 = new ILinearNumExpr[ni];
            for (i = 0; i < ni; ++i) {
                exp2[i] = cplex.LinearNumExpr();
                for (j = 0; j < nj; ++j) {
                    exp2[i].AddTerm(1, v[i, j]);
                }
                 // Each customer uses at most one facility; a customer with no facility counts as
                 // outsourced.
                 cplex.AddLe(exp2[i], 1, name2[i]);
            }            
            // Total demand, needed to add back the constant that the objective leaves out.
            double dsum=0;
            for (j = 0; j < ni; ++j) {
                dsum = dsum + d[j];
            }
            ILinearNumExpr obj = cplex.LinearNumExpr();            
            for (i = 0; i <  ni; i++) {
                for (j = 0; j < nj; ++j) {
                    // Serving customer i from j costs its transport cost minus the penalty it
                    // avoids. For example, with d = 10, sc * c = 2 and Dmax = 100, the coefficient
                    // is 20 - 1000 = -980.
                    obj.AddTerm((d[i] * sc[i] * c[i, j] - Dmax * d[i]), v[i, j]);                                                
                }
            }            
            cplex.AddMinimize(obj);                                   
            // With both tolerances at 0, the search continues until the optimum is proven, so
            // scores from different plans are compared exactly.
            cplex.SetParam(Cplex.DoubleParam.EpGap, 0);            
            cplex.SetParam(Cplex.DoubleParam.RelObjDif, 0);                   
            double ObjVal;      
            // Timing starts after model building, so only the solve and the reading of results are
            // added to the total.
            DateTime StartingTimeOfCplex = DateTime.Now;                                         
            cplex.Solve();            
            // The all-zero assignment satisfies every constraint whenever each f[j] * (1 - S[j +
            // 1]) is non-negative.
            bool feas = cplex.IsPrimalFeasible();
            if(feas == true)
            {                                                   
                ObjVal = cplex.GetValue(obj);                                                
                // Adding dsum * Dmax restores the cost. Continuing the example, with a second
                // customer of demand 5 left unserved, -980 + 15 * 100 = 520, which is 20 transport
                // plus 500 penalty.
                double OFV = ObjVal + (dsum * Dmax);                                        
                // Elapsetime is this call's copy and arrives as zero from Main, so it holds only
                // this solve's duration.
                Elapsetime+=DateTime.Now-StartingTimeOfCplex;
                // The array slot is shared with the caller, so this is where solver time
                // accumulates across calls.
                ElapsetimeArray[0]= Elapsetime+ElapsetimeArray[0];                                        
                cplex.ClearModel();
                cplex.End();                
                return OFV;
            }
            else
            {                
                Elapsetime+=DateTime.Now-StartingTimeOfCplex;
                cplex.ClearModel();
                cplex.End();
                ElapsetimeArray[0]= Elapsetime+ElapsetimeArray[0];                                                                                                                               
                Console.Write(" elapsetime array=\t"+ElapsetimeArray[0]);                                        
                // Far below the starting score of 0, so a plan without a feasible solution can
                // never become the best.
                return -999999999.0;
            }
        }
        //This function is the same as Cal_OFV, but with an extra parameter
        static double Cal_OFV2(double[] S, int nj, int ni, double[] d, double[,] c, double[] f, double[] sc, int Dmax
                                    , TimeSpan Elapsetime, TimeSpan[] ElapsetimeArray, double[,] tempV)
        {
            // Forwards to SolveThirdLevel2 with the arguments reordered; tempV receives the ni by
            // nj assignment values.
            return SolveThirdLevel2(nj, ni, S, d, c, f, sc, Dmax, Elapsetime, ElapsetimeArray, tempV);
        }
        //Same as SolveThirdLevel(...), but also returns the assignment matrix in tempV.
        static double SolveThirdLevel2(int nj, int ni, double[] S, double[] d, double[,] c, double[] f, double[] sc, int Dmax
                                   ,TimeSpan Elapsetime,TimeSpan [] ElapsetimeArray, double [,] tempV)
        {
            // Builds the same model as SolveThirdLevel.
            int i, j;
            string[] name = new string[nj];
            string[] name2 = new string[ni];        
            for (i = 0; i < ni; i++) {
                name2[i] = "Cons-2[" + i + "]";
            }        
            for (j = 0; j < nj; j++) {
                name[j] = "Cons-1[" + j + "]";
            }
            Cplex cplex = new Cplex();            
            cplex.SetOut(null);            
            INumVar[,] v = new INumVar[ni, nj];
            for (i = 0; i < ni; i++) {
                for (j = 0; j < nj; ++j) {
                    v[i, j] = cplex.NumVar(0.0, 1.0, NumVarType.Bool, "V" + i + "" + j);                    
                }
            }            
            ILinearNumExpr[] exp = new ILinearNumExpr[nj];
            for (j = 0; j < nj; ++j) {
                exp[j] = cplex.LinearNumExpr();
                for (i = 0; i < ni; i++) {
                    exp[j].AddTerm(d[i], v[i, j]);
                }
                cplex.AddLe(exp[j], f[j] * (1 - S[(j + 1)]), name[j]);               
            }            
            ILinearNumExpr[] exp2 = new ILinearNumExpr[ni];
            for (i = 0; i < ni; ++i) {
                exp2[i] = cplex.LinearNumExpr();
                for (j = 0; j < nj; ++j) {
                    exp2[i].AddTerm(1, v[i, j]);
                }
                 cplex.AddLe(exp2[i], 1, name2[i]);
            }            
            double dsum=0;
            for (j = 0; j < ni; ++j) {
                dsum = dsum + d[j];
            }
            ILinearNumExpr obj = cplex.LinearNumExpr();            
            for (i = 0; i <  ni; i++) {
                for (j = 0; j < nj; ++j) {
                    obj.AddTerm((d[i] * sc[i] * c[i, j] - Dmax * d[i]), v[i, j]);                                                
                }
            }            
            cplex.AddMinimize(obj);                                   
            cplex.SetParam(Cplex.DoubleParam.EpGap, 0);            
            cplex.SetParam(Cplex.DoubleParam.RelObjDif, 0);                   
            double ObjVal;     
            DateTime StartingTimeOfCplex = DateTime.Now;                                          
            cplex.Solve();            
            // The same feasibility rule applies; on the infeasible path tempV is not written, so
            // the caller's matrix keeps its previous contents.
            bool feas = cplex.IsPrimalFeasible();
            if(feas == true)
            {                                                   
                // The variable values must be read before ClearModel and End below, which discard
                // the solved model.
                ObjVal = cplex.GetValue(obj);                                                
                //Store the assignment decisions into tempV
                for (i = 0; i < ni; i++)
                    for (j = 0; j < nj; j++)
                        tempV[i, j] = cplex.GetValue(v[i,j]);                    
                double OFV = ObjVal + (dsum * Dmax);                                        
                Elapsetime+=DateTime.Now-StartingTimeOfCplex;
                ElapsetimeArray[0]= Elapsetime+ElapsetimeArray[0];                                        
                cplex.ClearModel();
                cplex.End();                    
                return OFV;                
            }
            else
            {                
                Elapsetime+=DateTime.Now-StartingTimeOfCplex;
                cplex.ClearModel();
                cplex.End();
                ElapsetimeArray[0]= Elapsetime+ElapsetimeArray[0];                                                                                                                               
                Console.Write(" elapsetime array=\t"+ElapsetimeArray[0]);                                        
                // Main does not check this sentinel from the final solve and prints S[0] as the
                // best score.
                return -999999999.0;
            }
        }                                   
    }
}
