/*
 * Reads a facility dataset and runs a restarted, three-phase Nelder–Mead style simplex search over
 * fractional levels x[j] in [0,1] for each facility, maximizing the cost that a customer
 * assignment model reports. Each candidate x is scored by Cal_OFV, which solves a binary
 * customer-to-facility assignment with CPLEX through SolveThirdLevel (capacity cut to
 * q[j]*(1-x[j]), unserved demand outsourced at c_p) and subtracts multiplier-weighted violations
 * of the budget e_tot and of x[j] <= 1. Main calls Simplex_Search once per restart; each call
 * builds its start simplex with Generate_initial_simplex and writes its best value and x into its
 * own row of BestSolMatrix. The best row is solved again with SolveThirdLevel2 to get the
 * assignment behind the statistics appended to the summary and log files.
 */
namespace MS_SSS {
	using System;
	using System.IO;

	using ILOG.Concert;
	using ILOG.CPLEX;

    internal class Program {

		/// <summary>
		/// Move kinds of the simplex search. None makes the next iteration evaluate every vertex;
		/// Void, as the second-last move, marks the start of a phase or a reflection that replaced
		/// the second-worst vertex instead of the worst.
		/// </summary>
		private enum Moves {None, Reflection, Expansion, OutContraction, InContraction, Shrinkage, Void};

        /// <summary>
        /// Checks the eight arguments, reads the dataset, runs RestartNo searches, keeps the best
        /// one and reports it to the console, to "Run Summary.txt" and to a log file. Returns -1 on
        /// any rejected argument and 0 on completion.
        /// </summary>
        static int Main(string[] args)
        {
            // Exactly eight arguments are required: input file, three per-phase iteration limits,
            // restart count, seed and the small and large multiplier step sizes.
            if (args.Length != 8)
            {
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                System.Console.WriteLine("! Please enter the correct arguments                           !");
                System.Console.WriteLine("! Usage: MS-SSS <inputfile> <MaxIter-1> <MaxIter-2> <MaxIter-3>!");
                System.Console.WriteLine("! <No_Multiple_Starts> <SEED> <SmallStepSize> <LargeStepSize>  !");
                System.Console.WriteLine("!                                                              !");
                System.Console.WriteLine("! Program will abort now.                                      !");
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                return (-1);
            }
            // The numeric arguments are parsed before any range check, so a non-numeric value
            // throws a FormatException instead of printing one of the messages below.
            string inputfile = args[0];
            int MaxIterNo_phase1 = int.Parse(args[1]);
            int MaxIterNo_phase2 = int.Parse(args[2]);
            int MaxIterNo_phase3 = int.Parse(args[3]);
            int RestartNo = int.Parse(args[4]);
            int SEED = int.Parse(args[5]);
            double small_stepsize = double.Parse(args[6]);
            double large_stepsize = double.Parse(args[7]);

            if (!File.Exists(inputfile))
            {
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                System.Console.WriteLine("! Input file \"{0}\" not found.  !", inputfile);
                System.Console.WriteLine("! Program will abort now.        !");
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                return (-1);
            }
            // Each phase limit must lie in 50..200 inclusive; a value of 49 or 201 stops the
            // program.
            if (MaxIterNo_phase1 < 50 || MaxIterNo_phase1 > 200)
            {
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                System.Console.WriteLine("! MaxIterNo_phase1 must be between 50 and 200                              !");
                System.Console.WriteLine("!                                                                          !");
                System.Console.WriteLine("! Program will abort now.                                                  !");
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                return (-1);
            }
            if (MaxIterNo_phase2 < 50 || MaxIterNo_phase2 > 200)
            {
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                System.Console.WriteLine("! MaxIterNo_phase2 must be between 50 and 200                              !");
                System.Console.WriteLine("!                                                                          !");
                System.Console.WriteLine("! Program will abort now.                                                  !");
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                return (-1);
            }
            if (MaxIterNo_phase3 < 50 || MaxIterNo_phase3 > 200)
            {
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                System.Console.WriteLine("! MaxIterNo_phase3 must be between 50 and 200                              !");
                System.Console.WriteLine("!                                                                          !");
                System.Console.WriteLine("! Program will abort now.                                                  !");
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                return (-1);
            }
            // RestartNo sizes BestSolMatrix and selects the start type of each run, so it must be
            // 1..15.
            if (RestartNo < 1 || RestartNo > 15)
            {
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                System.Console.WriteLine("! MS-SSS must be restarted with a different random number seed  !");
                System.Console.WriteLine("! AT LEAST ONCE and AT MOST 15 times.                          !");
                System.Console.WriteLine("!                                                               !");
                System.Console.WriteLine("! Program will abort now.                                       !");
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                return (-1);
            }

            if (SEED < 50)
            {
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                System.Console.WriteLine("! The initial random number seed (SEED) must be AT LEAST 50. !");
                System.Console.WriteLine("!                                                            !");
                System.Console.WriteLine("! Program will abort now.                                    !");
                System.Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                return (-1);
            }

            // The file is read strictly by line position: caption and blank lines are skipped by
            // count, and every data row is tab-separated with an index in column 0. A file with a
            // different number of header lines shifts every later read.
            TextReader tr = new StreamReader(inputfile);
			int i, j, ki;

            // Four description lines precede the budget value.
            for (i = 0; i < 4; i++) { 
				string line = tr.ReadLine();	// Read Dataset Description - 4 lines
			}

            // The budget line must hold an integer; Convert.ToInt32 throws on a decimal value.
            string line0 = tr.ReadLine();
            int e_tot = System.Convert.ToInt32(line0);           // Read the attacker's budget

			line0 = tr.ReadLine();								// Skip the caption line
			line0 = tr.ReadLine();
            int ni = System.Convert.ToInt32(line0);				// Read Number of Customers ni

			line0 = tr.ReadLine();								// Skip the caption line
			line0 = tr.ReadLine();
            int nj = System.Convert.ToInt32(line0);				// Read Number of Facilities nj

			line0 = tr.ReadLine();								// Skip the caption line
			line0 = tr.ReadLine();
            int c_p = System.Convert.ToInt32(line0);            // Read unit Outsourcing Cost

            // All arrays are indexed from 0: customer arrays by i < ni, facility arrays by j < nj.
            double[] q_demand = new double[ni];
            double[] fx_coordinate = new double[nj];
            double[] fy_coordinate = new double[nj];
            double[] x_coordinate = new double[ni];
            double[] y_coordinate = new double[ni];
            double[,] transportation = new double[ni, nj];
            double[] a_capacity = new double[nj];
            double[] e_attackcost = new double[nj];
            double[] c_transportationcost = new double[ni];

            for ( i = 0; i < 4; i++) { 
				string line = tr.ReadLine();	// Read lines
			}

            // Each demand row needs at least two tab-separated fields; only field 1, the demand,
            // is kept. Here j runs over customers.
            for ( j = 0; j < ni; j++)			// Read Q customer demands from the dataset
            {
                string line1 = tr.ReadLine();
                string[] strlineint1 = line1.Split('\t');			// splitting at the specified delimiter
                double[] intlineArr1 = new double[2];
                for ( i = 0; i < 2; i++) {								// changing each string to a floating point number
                    intlineArr1[i] = double.Parse(strlineint1[i]);
                }
                q_demand[j] = intlineArr1[1];						// read each customer demand into array q[i]
            }

            for ( i = 0; i < 8; i++) { 
				string line = tr.ReadLine();	// Read lines
			}

            // Facility rows carry three fields: index, x and y.
            for ( j = 0; j < nj; j++)           // Read coordinates x-y of the facilities from dataset
            {
                string line2 = tr.ReadLine();
                string[] strlineint2 = line2.Split('\t');				// splitting at the specified delimiter
                double[] intlineArr2 = new double[3];
                for ( i = 0; i < 3; i++) { 									// changing each string to a floating point number
                    intlineArr2[i] = double.Parse(strlineint2[i]);
                }
                fx_coordinate[j] = intlineArr2[1];						// read each facility's x-coordinate
                fy_coordinate[j] = intlineArr2[2];						// read each facility's y-coordinate
            }

            for ( i = 0; i < 8; i++) { 
				string line = tr.ReadLine();	// Read lines
			}

            // Customer rows use the same three-field layout as the facility rows.
            for ( j = 0; j < ni; j++)		   // Read coordinates x-y of the customers from dataset
            {
                string line3 = tr.ReadLine();
                string[] strlineint3 = line3.Split('\t');				// splitting at the specified delimiter
                double[] intlineArr3 = new double[3];
                for ( i = 0; i < 3; i++) {								// changing each string to a floating point number
                    intlineArr3[i] = double.Parse(strlineint3[i]);
                }
                x_coordinate[j] = intlineArr3[1];						// read each customer's x-coordinate into array x[i]
                y_coordinate[j] = intlineArr3[2];						// read each customer's y-coordinate into array y[i]
            }

            // Fills the Euclidean distance matrix; a customer at (0,0) and a facility at (3,4) get
            // distance 5.
            for ( j = 0; j < nj; j++) {
                for ( i = 0; i < ni; i++) {
                    transportation[i, j] = System.Math.Sqrt(System.Math.Pow((x_coordinate[i]-fx_coordinate[j]), 2) + System.Math.Pow((y_coordinate[i]-fy_coordinate[j]), 2));
                }
            }

            // Three header lines precede the capacity block.
            for ( i = 0; i < 3; i++) { 
				string line = tr.ReadLine();	// Read lines
			}

            for ( j = 0; j < nj; j++)        // Read capacities of the facilities from dataset
            {
                string strline5 = tr.ReadLine();
                string[] str_linein5 = strline5.Split('\t');				// splitting at the specified delimiter
                double[] intlineArr5 = new double[2];
                for ( i = 0; i < 2; i++) {									// changing each string to a floating point number
                    intlineArr5[i] = double.Parse(str_linein5[i]);
                }
                a_capacity[j] = intlineArr5[1];						// read each facility's capacity
            }

            for ( i = 0; i < 4; i++) { 
				string line = tr.ReadLine();	// Read lines
			}

            // Attack-cost rows give e[j], the budget cost of raising x[j] from 0 to 1.
            for ( j = 0; j < nj; j++)        // Read attack costs of the facilities from dataset
            {
                string strline4 = tr.ReadLine();
                string[] str_linein4 = strline4.Split('\t');				// splitting at the specified delimiter
                double[] intlineArr4 = new double[2];
                for ( i = 0; i < 2; i++) {									// changing each string to a floating point number
                    intlineArr4[i] = double.Parse(str_linein4[i]);
                }
                e_attackcost[j] = intlineArr4[1];				// read each facility's attack cost into array e[i]
            }

            for ( i = 0; i < 3; i++) { 
				string line = tr.ReadLine();	// Read lines
			}

            // Unit transport cost per customer; SolveThirdLevel multiplies it by demand and
            // distance.
            for ( j = 0; j < ni; j++)        // Read c of the customers from dataset
            {
                string strline6 = tr.ReadLine();
                string[] str_linein6 = strline6.Split('\t');				// splitting at the specified delimiter
                double[] intlineArr6 = new double[2];
                for ( i = 0; i < 2; i++) {									// changing each string to a floating point number
                    intlineArr6[i] = double.Parse(str_linein6[i]);
                }
                c_transportationcost[j] = intlineArr6[1];					// read each customer's transp. unit cost into array c[i]

            }

            tr.Close();

			System.Console.WriteLine("e_tot (Attacker's budget)   = {0}", e_tot);
            System.Console.WriteLine("ni   (no. of customers)     = {0}", ni);
            System.Console.WriteLine("nj   (no. of facilities)    = {0}", nj);
            // Prints the second customer's cost, so the dataset needs at least two customers or
            // this index is out of range.
            System.Console.WriteLine("c[1] (unit trans. cost)     = {0}", c_transportationcost[1]);
            System.Console.WriteLine("c_p  (unit outsourcing cost)= {0}",c_p);
            System.Console.WriteLine("--------------------------------------------------------");
            
            // Filled by SolveThirdLevel2 with the 0/1 assignment of the best solution; the
            // statistics below count served customers from it.
            double[,] estimatedmatrix = new double[ni, nj];

			// One row per restart: column 0 holds that run's best objective value, columns 1..nj
			// its x values.
			double[,] BestSolMatrix = new double[RestartNo, nj+1];
			// Starts at 0.0 and the comparison below is strict, so a run is chosen only with a
			// positive value; if no run exceeds 0, run 0 is reported.
			double OFVBest = 0.0;
			int PosOFVBest = 0;

			// A one-element array lets Simplex_Search increment the shared call counter through
			// the reference.
			int[] CPLEX_counter = new int[1];
            CPLEX_counter[0] = 0;

			DateTime RunStartTime = DateTime.Now;
			// Accumulates the time spent inside CPLEX solves across all restarts, filled through
			// the array reference.
			System.TimeSpan[] ElapseTimeArray;
            ElapseTimeArray = new System.TimeSpan[1];
			
			// Each restart gets its own start_no, which Simplex_Search uses to pick the start type
			// and to offset the seed.
			for (ki=0; ki < RestartNo; ki++) {
				System.TimeSpan[] ElapseTimeArray2;
				ElapseTimeArray2 = new System.TimeSpan[1];
				Simplex_Search(nj, ni, q_demand, transportation, a_capacity, e_attackcost, c_transportationcost, e_tot, c_p, ki, BestSolMatrix, CPLEX_counter, ElapseTimeArray2,MaxIterNo_phase1,MaxIterNo_phase2,MaxIterNo_phase3,SEED, small_stepsize, large_stepsize);
				ElapseTimeArray[0] = ElapseTimeArray2[0] + ElapseTimeArray[0];
				if (BestSolMatrix[ki,0] > OFVBest) {
					OFVBest = BestSolMatrix[ki,0];
					PosOFVBest = ki;
				}
			}				

			DateTime RunTerminationTime = DateTime.Now;
			System.IO.TextWriter twP = new StreamWriter("Run Summary.txt", true);
			System.Console.WriteLine("__________________________________________________________");
			System.Console.WriteLine("/////////////////// SOLUTION RESULTS /////////////////////");
			System.Console.WriteLine("----------------------------------------------------------");
			System.Console.WriteLine("Run Termination Time               : " + RunTerminationTime);

			double[] sec_array = new double[2];
			// Converts each clock time to seconds since midnight, e.g. 01:02:03.500 gives 3723.5.
			sec_array[0] = RunStartTime.Hour*3600 + RunStartTime.Minute*60 + RunStartTime.Second + RunStartTime.Millisecond/1000.0;
			sec_array[1] = RunTerminationTime.Hour*3600 + RunTerminationTime.Minute*60 + RunTerminationTime.Second + RunTerminationTime.Millisecond/1000.0;
	
			double run_duration;
			// If the end lies before the start on the clock, one midnight is assumed: start 86390
			// s and end 10 s give 86400 - 86390 + 10 = 20 s.
			if (sec_array[0] > sec_array[1]) run_duration = 3600.0*24-sec_array[0]+sec_array[1]; else run_duration = sec_array[1]-sec_array[0];

			System.Console.WriteLine("Run Duration                       = " + run_duration.ToString("0,0") + " sec.");

			// Built from the hour, minute, second and millisecond parts of the accumulated
			// TimeSpan.
			double duration2 = ElapseTimeArray[0].Hours*3600 + ElapseTimeArray[0].Minutes*60 + ElapseTimeArray[0].Seconds + ElapseTimeArray[0].Milliseconds/1000.0;
			System.Console.WriteLine("CPU time consumed by Cplex calls   = " + duration2.ToString("0,0") + " sec.");
			System.Console.WriteLine("Number of CPLEX calls              = " + CPLEX_counter[0].ToString("#,000"));
			System.Console.WriteLine("Best Run No. (First Run No = 1)    = {0}", PosOFVBest+1);
			System.Console.WriteLine("Best Obj Val                       = " + OFVBest.ToString("#,000") + " TL.");
			System.Console.WriteLine("________________________________________________________________");

			System.Console.WriteLine("The S*[j] values of the Overall Best Solution (the Incumbent) :\n");
			// Columns 1..nj of BestSolMatrix hold x, so the printed facility number is 1-based;
			// the format shows 0.25 as 25.00%.
			for (j = 1; j <= nj; j++) {
                Console.WriteLine("S[" + j + "] = " + BestSolMatrix[PosOFVBest, j].ToString("#0.00%"));
			}
			
			System.Console.WriteLine("");
			System.Console.WriteLine("All Best ObjVal.'s obtained at the end of each restart:\n");
			for (i = 0; i < RestartNo; i++) { 
				System.Console.WriteLine("OFV_Incumbent of Run No.{0}= {1} TL.", i+1, BestSolMatrix[i,0].ToString("#,000"));
			}

			System.Console.WriteLine("________________________________________________________________");
			
			twP.WriteLine("______________________________________________________________");

			twP.WriteLine("//////////////////////SOLUTION RESULTS////////////////////////\n");

			twP.WriteLine("DataSet                     : " + inputfile);
			twP.WriteLine("Run Start Time              : " + RunStartTime);
			twP.WriteLine("Run Termination Time        : " + RunTerminationTime);
			twP.WriteLine("e_tot (Attacker's budget)   : {0}", e_tot);
			twP.WriteLine("ni   (no. of customers)     : {0}", ni);
			twP.WriteLine("nj   (no. of facilities)    : {0}", nj);
			twP.WriteLine("c[1] (unit trans. cost)     : {0}", c_transportationcost[1]);
			twP.WriteLine("c_p  (unit outsourcing cost): {0}", c_p);
			twP.WriteLine("");


			twP.WriteLine("Best Obj Val                       = " + OFVBest.ToString("#,000") + " TL.");
			twP.WriteLine("Run Duration                       = " + run_duration.ToString("0,0") + " sec.");
			twP.WriteLine("CPU time consumed by Cplex calls   = " + duration2.ToString("0,0") + " sec.");
			twP.WriteLine("Number of CPLEX calls              = " + CPLEX_counter[0].ToString("#,000"));
			twP.WriteLine("Best Run No. (First Run No = 1)    = {0}", PosOFVBest+1);
			twP.WriteLine("________________________________________________________________");
			twP.WriteLine("The S*[j] values of the Overall Best Solution (the Incumbent) :\n");

			for (j = 1; j <= nj; j++) {
                twP.WriteLine("S[" + j + "] = " + BestSolMatrix[PosOFVBest, j].ToString("#0.00%"));
			}

			twP.WriteLine("");
			twP.WriteLine("All Best ObjVal.'s obtained at the end of each restart:\n");
			for (i = 0; i < RestartNo; i++) { 
				twP.WriteLine("OFV_Incumbent of Run No.{0} = {1} TL.", i+1, BestSolMatrix[i,0].ToString("#,000"));
			}
			twP.WriteLine("________________________________________________________________");
			

			// Compute some statistics
			double total_demand = 0, total_capacity = 0, served_demand = 0, budget_used = 0, capacity_destroyed = 0;

			int no_served_customers =0;
			// posi_in marks where the extension starts so the log gets the file name without it;
			// with no dot the whole name is used.
			int posi_in = inputfile.LastIndexOf(".");        // Determine the length of the input data file name
			if (posi_in < 0) posi_in = inputfile.Length;
			
			// Solves the assignment model again for the best x, this time keeping the variable
			// values in estimatedmatrix.
			SolveThirdLevel2(nj, ni, BestSolMatrix, PosOFVBest, q_demand, transportation, a_capacity, c_transportationcost, c_p, estimatedmatrix);
			for (j = 0; j < ni; j++) {
				total_demand = total_demand + q_demand[j];
			}
			for (i = 0; i < nj; i++) {
				total_capacity = total_capacity + a_capacity[i];
				// Weights each facility's attack level by its capacity. Dividing by the total
				// capacity turns it into a percentage.
				capacity_destroyed = capacity_destroyed + BestSolMatrix[PosOFVBest,i+1] * a_capacity[i];
			}
			// Guarded so an all-zero capacity set leaves the value 0 instead of dividing by zero.
			if (total_capacity > 0.0) capacity_destroyed = 100.0 * capacity_destroyed / total_capacity;

			for (i = 0; i < ni; i++) {
				for (j = 0; j < nj; j++) {
					// Rounds each solved binary value to the nearest integer before comparing, so
					// small solver tolerances such as 0.9999 still count as served. Each customer
					// has at most one facility, so its demand is added once.
					if (Convert.ToInt16(estimatedmatrix[i,j]) == 1) {         // served demand counter
						served_demand = served_demand + q_demand[i];
						no_served_customers++;
					}
				}
			}

            // Demand not assigned to any facility is the part charged at the outsourcing cost c_p.
            double outsourced_demand = total_demand - served_demand;
			int no_outsourced_customers = ni - no_served_customers;

			// Demand as a percentage of total capacity; 120 demand over 100 capacity gives 120%.
			double capacity_tightness = 100.0 * total_demand / total_capacity;
			double outsourced_cost = outsourced_demand * c_p;
			// Share of demand outsourced; 30 served out of 120 gives 75%.
			double outsourced_ratio = 100.0 - 100.0 * (served_demand / total_demand);

			twP.WriteLine("Capacity Tightness             = " + capacity_tightness.ToString("#0.0") + "%");
			twP.WriteLine("Total demand                   = {0}", total_demand);
			twP.WriteLine("Outsourced Demand Ratio        = " + outsourced_ratio.ToString("#0.0") +"%");
			twP.WriteLine("No. outsourced customers       = {0}",no_outsourced_customers);
			twP.WriteLine("Cost of outsourcing            = " + outsourced_cost.ToString("#,000") + " TL.");
			twP.WriteLine("Total budget of the attacker   = " + e_tot.ToString("#,000") + " TL.");

			// Budget actually spent by the best x: sum of e[j]*x[j], which can differ from e_tot
			// after the phase-end adjustments.
			for (i = 0; i < nj; i++) {
				budget_used = budget_used + e_attackcost[i] * BestSolMatrix[PosOFVBest,i+1];
			}
			double percent_budget_used = 100.0 * budget_used / e_tot;

			twP.WriteLine("Budget used by the attacker    = " + budget_used.ToString("#,000") + " TL.");
            
			twP.Close();

			// One line per run, appended to a file whose name carries the facility count, so runs
			// of the same size share a log.
			System.IO.TextWriter tw3 = new StreamWriter("Logfile-m" + nj + ".log", true);
				tw3.Write(inputfile.Substring(0,posi_in) + " ");
				tw3.Write("{0} {1} Budget= {2} Max-1= {3} Max-2= {4} Max-3= {5} K= {6} ", nj, ni, e_tot, MaxIterNo_phase1, MaxIterNo_phase2, MaxIterNo_phase3, RestartNo);
				tw3.Write("CPU_Cplex= {0} No_Cplex= {1} CPU_tot= {2} AttObj= {3} ", duration2.ToString("#0"), CPLEX_counter[0], run_duration.ToString("#0"), OFVBest.ToString("#0"));
				tw3.Write("OutsrcCost= {0} #Outsrc= {1} %Outsrc= {2} %BudgetUsed= {3} SmallStepSize= {4} LargeStepSize= {5} ", outsourced_cost, no_outsourced_customers, outsourced_ratio.ToString("#0.0"), percent_budget_used.ToString("#0.0"), small_stepsize, large_stepsize);
				tw3.WriteLine("%DestrCap= {0}", capacity_destroyed.ToString("#0.0"));
            
            tw3.Close();
            
			System.Console.Write("===> SIMPLEX SEARCH COMPLETED!. \n");

			return (0);
		}

		/// <summary>
		/// Bubble sort of the first k rows by column 0 in descending order, moving column 1 (a
		/// facility index) along. Column 0 values [3,7,5] end as [7,5,3]; equal values keep their
		/// order. Returns the index now in row 0; the callers only use the sorted matrix.
		/// </summary>
		private static double SortArray(double[,] Matrix, int k) { // Bubble Sorting
            double temp, temp2;
            for (int j = 1; j < k; j++) {
                for (int i = 0; i < k - j; i++) {
                    if (Matrix[i, 0] < Matrix[i + 1, 0]) {
                        temp = Matrix[i, 0];
                        temp2 = Matrix[i, 1];
                        Matrix[i, 0] = Matrix[i + 1, 0];
                        Matrix[i, 1] = Matrix[i + 1, 1];
                        Matrix[i + 1, 0] = temp;
                        Matrix[i + 1, 1] = temp2;
                    }
                }
            }
            return Matrix[0, 1];
		}

		/// <summary>
		/// Writes into index_array the position of the largest value [0], the smallest [1] and the
		/// second smallest [2] among the first k entries. Ties for the largest keep the first
		/// position.
		/// </summary>
		private static void Find_Indices_MaxMinSec(double[] MyObj, int k, int[] index_array) {

            // Sentinel bounds of ±1e11; objective values outside this range would never be picked.
            double minV = 100000000000.0;
            double maxV = -100000000000.0;
            double secV = 100000000000.0;
            int indMax = 0;
            int indMin = 0;
            int indSec = 0;
            double tempV = 0.0;
            for (int j = 0; j < k; j++) {
                tempV = MyObj[j];
                if (tempV > maxV) { maxV = tempV; indMax = j; }
                // A new minimum moves the old minimum into second place, so the second-smallest is
                // tracked in one pass.
                if (tempV < minV) { secV = minV; indSec = indMin; minV = tempV; indMin = j; }
                else if (tempV < secV) { secV = tempV; indSec = j; }
            }
            index_array[0] = indMax;
            index_array[1] = indMin;
            index_array[2] = indSec;
		}

		/// <summary>
		/// Scores x as the assignment cost from SolveThirdLevel plus a penalty for exceeding the
		/// budget and for any x[j] above 1. The multipliers in array are raised on every violating
		/// call and kept across calls, so the same x can score lower later in a phase.
		/// </summary>
		private static double Cal_OFV(double[] x, double[,] array, int n, int ni, double[] a, double[,] d, double[] q, int e_tot, double[] e, double[] c, int c_p, System.TimeSpan Elapsetime, System.TimeSpan[] ElapsetimeArray, double small_stepsize, double large_stepsize) {

            // n = number of facilities
            // ni = number of customers
            // x = current decision vector for which the objective function value is computed
            // array = multipliers of the relaxed constraints [,0] and their step counters [,1]
            // a = customer demands
            // d = distances between customers i and facilities j
            // q = capacities of the facilities
            // e = attack costs of the facilities
            // c = unit transportation costs of the customers
            // e_tot = budget of the attacker
            
            double returnV = 0.0;
            double cons_of_x = 0.0;
            double cons_of_1x = 0.0;
            double[] C = new double[n + 1];

            // Every call runs one CPLEX solve; the counter in Simplex_Search counts only the calls
            // made there.
            returnV = SolveThirdLevel (n, ni, x, a, d, q, c, c_p, Elapsetime, ElapsetimeArray);
			
            for (int j = 0; j < n; j++) {
                cons_of_x = cons_of_x + e[j] * x[j];
            }

            // C[0] keeps only budget overspending as a negative amount; spending at or below e_tot
            // gives 0, so no penalty.
            C[0] = e_tot - cons_of_x;
            if (C[0] < 0.0) C[0] = C[0];
            else C[0] = 0.0;

            // Step schedule per constraint: the first ten violating calls raise the multiplier by
            // small_stepsize*|C| and count up, the eleventh raises it by large_stepsize*|C| and
            // resets the counter. With small 0.1 and C[0] = -5, each small step adds 0.5.
            if (C[0] < 0.0) {
                if (array[0, 1] < 10) {					// small step size --> smallstepsize
                    array[0, 0] -= small_stepsize * C[0];
                    array[0, 1] += 1;
                }
                else if (array[0, 1] == 10) {				// large step size --> largestepsize
                    array[0, 0] -= large_stepsize * C[0];
                    array[0, 1] = 0;
                }
            }

            // Rows 1..n penalize x[j-1] above 1; an x of 1.2 gives C = -0.2.
            for (int j = 1; j < n + 1; j++) {
                C[j] = 1.0 - x[j - 1];
                if (C[j] < 0.0) C[j] = C[j];
                else C[j] = 0.0;

                if (C[j] < 0.0) {
                    if (array[j, 1] < 10) {				// small step size --> smallstepsize
                        array[j, 0] -= small_stepsize * C[j];
                        array[j, 1] += 1;
                    }
                    else if (array[j, 1] == 10) {			// large step size --> largestepsize
                    	array[j, 0] -= large_stepsize * C[j];
                    	array[j, 1] = 0;
                    }
                }
            }

            // Multipliers start at 0 and only grow, and each C is at most 0, so this term can only
            // lower the score of an infeasible x.
            for (int j = 0; j < n + 1; j++) {
                cons_of_1x = cons_of_1x + array[j, 0] * C[j];
            }
            double final_result = returnV + cons_of_1x;
            return final_result;
		}

		/// <summary>
		/// Builds and solves a binary assignment model for fixed x: every customer goes to at most
		/// one facility or is outsourced, and the minimum total cost is returned. The solve time is
		/// added to ElapsetimeArray[0].
		/// </summary>
		private static double SolveThirdLevel (int n, int ni, double[] x, double[] a, double[,] d, double[] q, double[] c, int c_p, System.TimeSpan Elapsetime, System.TimeSpan[] ElapsetimeArray) {
			int i, j;
            double outsourced_limit = 0.0;
            
			double Value;
			bool PrimalFeasibilityCheck;

			System.DateTime time1;

			string[] range1 = new string[n];
			string[] range = new string[ni];

            for (i = 0; i < ni; i++)
            {
                range[i] = "Cons-2[" + i + "]";
            }
            for (j = 0; j < n; j++)
            {
                range1[j] = "Cons-1[" + j + "]";
            }
			Cplex mod = new Cplex();
			// Passing null suppresses the CPLEX log output.
			mod.SetOut(null);

			INumVar[,] variables = new INumVar[ni, n];
			for (i = 0; i < ni; i++) {
                for (j = 0; j < n; j++) {
                    // V[i,j] = 1 assigns customer i to facility j.
                    variables[i,j] = mod.NumVar(0, 1, NumVarType.Bool, "V" + i + "" + j);
                }
            }

			ILinearNumExpr[] constraints = new ILinearNumExpr[n];
            for (j = 0; j < n; j++) {
				constraints[j] = mod.LinearNumExpr();
                for (i = 0; i < ni; i++) {
					constraints[j].AddTerm(a[i],variables[i,j]);
                }
				// Capacity left after the level x[j]: q[j] = 100 and x[j] = 0.25 allow 75 units of
				// demand at facility j.
				mod.AddLe(constraints[j],q[j]*(1.0-x[j]), range1[j]);
            }

			ILinearNumExpr[] constraints2;
			constraints2 = new ILinearNumExpr[ni];
            for (i = 0; i < ni; i++) {
				constraints2[i] = mod.LinearNumExpr();
                for (j = 0; j < n; j++) {
                    constraints2[i].AddTerm(1.0,variables[i,j]);
                }
				// At most one facility per customer; a customer with no assignment is outsourced.
				mod.AddLe(constraints2[i],1.0, range[i]);
            }

            // Total demand, used below to turn the objective into the full cost.
            for (i = 0; i < ni; i++) outsourced_limit = outsourced_limit + a[i];

			ILinearNumExpr MyCobjective2;
            MyCobjective2 = mod.LinearNumExpr();

            for (i = 0; i < ni; i++) {
                for (j = 0; j < n; j++) {
                    // The coefficient is the serving cost minus the outsourcing cost it saves.
                    // Demand 10, unit cost 1, distance 3, c_p 5 give 30 - 50 = -20, so serving is
                    // chosen; with distance 6 the coefficient is +10 and the customer stays
                    // unassigned.
                    MyCobjective2.AddTerm(a[i]*c[i]*d[i,j]-c_p*a[i], variables[i,j]);
                }
            }

            mod.AddMinimize(MyCobjective2);
            
            // Zero gap tolerances ask CPLEX for a proven optimum, bounded by a 300-second time
            // limit.
            mod.SetParam(Cplex.DoubleParam.EpGap, 0.0);
            mod.SetParam(Cplex.DoubleParam.RelObjDif, 0.0);
			mod.SetParam(Cplex.DoubleParam.TiLim,300.0);			

			time1 = System.DateTime.Now;
			mod.Solve();

			PrimalFeasibilityCheck = mod.IsPrimalFeasible();
			if (PrimalFeasibilityCheck == true) {
				Value = mod.GetValue(MyCobjective2);

                // Adding c_p times all demand gives the full cost: in the example above, -20 + 50
                // = 30 is the transport cost, and an unserved customer costs 50.
                double final_result = (Value + outsourced_limit*c_p);

				// Elapsetime is a struct parameter, so the sum is a local copy; only the array
				// entry carries the time back to the caller.
				Elapsetime += System.DateTime.Now-time1;
				ElapsetimeArray[0] = Elapsetime + ElapsetimeArray[0];

				mod.ClearModel();
				mod.End();
				return (final_result);
			}
			else {
				Elapsetime += System.DateTime.Now - time1;
				mod.ClearModel();
				mod.End();
				ElapsetimeArray[0] = Elapsetime + ElapsetimeArray[0];
				// Sentinel for no feasible model. An x[j] above 1 makes q[j]*(1-x[j]) negative,
				// which no nonnegative assignment can satisfy.
				return -999999999.0;
			}
        }

		/// <summary>
		/// Same assignment model as SolveThirdLevel, built for the x stored in row best_run_no of
		/// BestSolMatrix, without a time limit and without timing; the chosen 0/1 values are copied
		/// into tempV.
		/// </summary>
		private static double SolveThirdLevel2(int nj, int ni, double[,] BestSolMatrix, int best_run_no, double[] a, double[,] d, double[] q, double[] c, int c_p, double[,] tempV) {
			int i, j;

			string[] range1 = new string[nj];
			string[] range = new string[ni];
			double[] x = new double[nj];

			// Column 0 of the row holds the objective value, so x starts at column 1.
			for (j = 0; j < nj; j++) { x[j] = BestSolMatrix[best_run_no, j+1]; }

			for (i = 0; i < ni; i++) {
				range[i] = "Cons-2[" + i + "]";
			}
			for (j = 0; j < nj; j++) {
				range1[j] = "Cons-1[" + j + "]";
			}
			Cplex mod = new Cplex();
			mod.SetOut(null);

			INumVar[,] variables = new INumVar[ni, nj];
			for (i = 0; i < ni; i++) {
				for (j = 0; j < nj; j++) {
					variables[i,j] = mod.NumVar(0, 1, NumVarType.Bool, "V" + i + "" + j);
				}
			}

			ILinearNumExpr[] constraints = new ILinearNumExpr[nj];
			for (j = 0; j < nj; j++) {
				constraints[j] = mod.LinearNumExpr();
				for (i = 0; i < ni; i++) {
					constraints[j].AddTerm(a[i],variables[i,j]);
				}
				mod.AddLe(constraints[j],q[j]*(1.0-x[j]), range1[j]);
			}

			ILinearNumExpr[] constraints2;
			constraints2 = new ILinearNumExpr[ni];
			for (i = 0; i < ni; i++) {
				constraints2[i] = mod.LinearNumExpr();
				for (j = 0; j < nj; j++) {
					constraints2[i].AddTerm(1.0,variables[i,j]);
				}
				mod.AddLe(constraints2[i],1, range[i]);
			}

			double outs_limit = 0.0;
			for (i = 0; i < ni; i++) outs_limit = outs_limit + a[i];

			ILinearNumExpr MyCobjective2;
			MyCobjective2 = mod.LinearNumExpr();
			for (i = 0; i < ni; i++) {
				for (j = 0; j < nj; j++) {
					MyCobjective2.AddTerm(a[i]*c[i]*d[i,j]-c_p*a[i], variables[i,j]);
				}
			}

			mod.AddMinimize(MyCobjective2);
        
			mod.SetParam(Cplex.DoubleParam.EpGap,0.0);
			mod.SetParam(Cplex.DoubleParam.RelObjDif,0.0);

			mod.Solve();

			bool PrimalFeasibilityCheck = mod.IsPrimalFeasible();
			if (PrimalFeasibilityCheck == true) {
				double Value = mod.GetValue(MyCobjective2);

				for (i = 0; i < ni; i++) {
					for (j = 0; j < nj; j++) {
						// tempV is left unchanged when the model is infeasible.
						tempV[i,j] = mod.GetValue(variables[i,j]);
					}
				}

				double final_result = (Value + outs_limit*c_p);

				mod.ClearModel();
				mod.End();
				return final_result;
			}
			else {
				mod.ClearModel();
				mod.End();
				return -999999999.0;
			}
		}

		/// <summary>
		/// Returns true when every vertex except index_x_s lies within a small squared Euclidean
		/// distance of X_max; the caller passes the best vertex as X_max.
		/// </summary>
		private static bool Termination_for_CurrentPhase(double[,] S, double[] X_max, int index_x_s, int k, int n, int phase_no) {
            // termination test for the current phase

            double MyfV;
            bool is_convergence_reached = false;
            double MaxSquared = 0;
			int j = 0;
            for (int i = 0; i < k; i++) {
                if (i != index_x_s) {
                    MyfV = 0;
                    for (j = 0; j < n; j++) {
                        double RS = S[i, j] - X_max[j];
                        MyfV = MyfV + RS * RS;
                    }
                    if (MyfV > MaxSquared) MaxSquared = MyfV;
                }
            }

            // Phases 0 and 1 accept a largest squared distance below 1e-7, the last phase only
            // below 1e-8.
            if (phase_no < 2) {
                if (MaxSquared < 0.0000001) is_convergence_reached = true;
            }
            else {
                if (MaxSquared < 0.00000001) is_convergence_reached = true;
            }
            return is_convergence_reached;
		}

		/// <summary>
		/// Fills a displacement vector with const_a at position i0-1 and const_b elsewhere; i0 is
		/// 1-based, so n = 3 and i0 = 2 give (b, a, b).
		/// </summary>
		private static void Vector_d(double[] vector_d, double const_a, double const_b, int n, int i0) {
			int i;
			for (i = 0; i < n; i++) {
                if (i == i0-1) vector_d[i] = const_a; else vector_d[i] = const_b;
			}
		}

		/// <summary>
		/// Builds a start point that spends the budget: each facility alone at level 1 is scored,
		/// then levels are filled greedily in descending score order. temp_S must be all zero on
		/// entry.
		/// </summary>
		private static void Upscaling1(double[] temp_S, int budget, double[] e, int n, double[,] array, int ni, double[] a, double[,] d, double[] q, double[] c, int c_p, System.TimeSpan Elapsetime, System.TimeSpan[] ElapsetimeArray, double small_stepsize, double large_stepsize) {

            double up = 0.00000001;
		
            double test, temp1, temp3 = 0;
            double[,] array_e = new double[n, 2];
            int temp10;
            for (int i = 0; i < n; i++) {
                temp_S[i] = 1;
                // These Cal_OFV calls also advance the shared multipliers in array before the
                // search starts.
                array_e[i, 0] = Cal_OFV(temp_S, array, n, ni, a, d, q, budget, e, c, c_p, Elapsetime, ElapsetimeArray, small_stepsize, large_stepsize);
                array_e[i, 1] = i;
                temp_S[i] = 0;
            }
            SortArray(array_e, n);
            for (int i = 0; i < n; i++) {
                temp10 = Convert.ToInt32(array_e[i, 1]);
                // Level = remaining budget / cost, capped at 1. With budget 10 and costs 8 then 4
                // in sorted order: 10/8 caps to 1 (spent 8), then 2/4 = 0.5 (spent 10) and the
                // method returns.
                temp1 = (budget - temp3) / e[temp10];
                if (temp1 > 1) temp_S[temp10] = 1;
                else temp_S[temp10] = temp1;
                temp3 = temp3 + temp_S[temp10] * e[temp10];
                test = budget - temp3;
                // Stops once the remaining budget is within 1e-8 of zero; otherwise all n
                // facilities are visited.
                if (test > -up && test < up) return;
            }
		}

		/// <summary>
		/// Spends the rest of the budget on a start point that already uses e_curr: each facility's
		/// largest affordable increase is scored alone, then increases are applied greedily in
		/// descending score order.
		/// </summary>
		private static void Upscaling2(double[] temp_S, int budget, double e_curr, double[] e, int n, double[,] array, int ni, double[] a, double[,] d, double[] q, double[] c, int c_p, System.TimeSpan Elapsetime, System.TimeSpan[] ElapsetimeArray, double small_stepsize, double large_stepsize) {

            double up = 0.00000001;

            //up incremental value to terminate the optimization process
            double temp1, temp2 = 0.0, temp3, temp4, temp5;
            double[,] array_e = new double[n, 2];
            int temp10;
            for (int i = 0; i < n; i++) {
                temp2 = temp_S[i];
                temp5 = 1.0 - temp_S[i];
                // The increase is the smaller of the room to 1 and the remaining budget over the
                // cost; e.g. x = 0.6 and budget room 2 with cost 4 give min(0.4, 0.5) = 0.4.
                temp4 = (budget - e_curr) / e[i];
                if (temp5 <= temp4) temp3 = temp5;
                else temp3 = temp4;
                temp_S[i] = temp_S[i] + temp3;

                // Scores the trial increase, then restores the old level so each facility is
                // judged from the same start.
                array_e[i, 0] = Cal_OFV(temp_S, array, n, ni, a, d, q, budget, e, c, c_p, Elapsetime, ElapsetimeArray, small_stepsize, large_stepsize);
                array_e[i, 1] = i;
                temp_S[i] = temp2;
            }
            SortArray(array_e, n);
            // In the greedy pass e_curr grows with every step, so later facilities only get what
            // is left.
            for (int i = 0; i < n; i++) {
                temp10 = Convert.ToInt32(array_e[i, 1]);
                temp5 = 1.0 - temp_S[temp10];
                temp4 = (budget - e_curr) / e[temp10];
                if (temp5 <= temp4) temp3 = temp5;
                else temp3 = temp4;
                temp_S[temp10] = temp_S[temp10] + temp3;
                e_curr = e_curr + temp3 * e[temp10];
                temp1 = budget - e_curr;
                if (temp1 > -up && temp1 < up) return;
            }
        }

		/// <summary>
		/// Fills row 0 of S with a start point and rows 1..n with the other vertices. Starts 0 and
		/// 1 use the greedy Upscaling1 point, later starts a random point; even starts build a
		/// regular simplex, odd ones an axis-aligned one with edge Z.
		/// </summary>
		private static void Generate_initial_simplex(double[,] S, int n, double[] e, double[] q, int budget, int SEED, int start_no, double Z, double[,] array, int ni, double[] a, double[,] d, double[] c, int c_p, System.TimeSpan Elapsetime, System.TimeSpan[] ElapsetimeArray, double small_stepsize, double large_stepsize) {

            double my_sum2 = 0.0;
            double convert_u = 0.0;
            double accum = 0.0;
            double us;
            bool[] tempV = new bool[n];

            double iptemp;
            // Offsets for a regular simplex with edge length 1; for n = 2, p ≈ 0.966 and q ≈
            // 0.259, so the vertex offset (0.966, 0.259) has length 1 and two offsets differ by
            // (0.707, -0.707), also length 1.
            double const_p = (Math.Sqrt(n + 1.0) + n - 1.0) / (n * Math.Sqrt(2));
            double const_q = (Math.Sqrt(n + 1.0) - 1.0) / (n * Math.Sqrt(2));

            double[] y = new double[n];
            double[] vector_d = new double[n];
            int iter = 0;

            //pseudorandom double generation with fixed seed
            Random r2 = new Random(SEED + 1069);                   //create an instance for starting point
            Random r3 = new Random(SEED + 79);

            // Even start_no values build a regular simplex, odd ones an axis-aligned simplex.
            int simplex_type = start_no % 2;

            if (start_no == 0 || start_no == 1) {
                for (int j = 0; j < n; j++)
                {
                    y[j] = 0.0;
                }
                Upscaling1(y, budget, e, n, array, ni, a, d, q, c, c_p, Elapsetime, ElapsetimeArray, small_stepsize, large_stepsize);
                for (int j = 0; j < n; j++)
                {
                    S[0, j] = y[j];
                }
            }

            // Facilities are visited in random order; each gets a random share of the level the
            // remaining budget E can still pay for.
            if (start_no >= 2) { // random starting point within the attacker's budget
                for (int j = 0; j < n; j++)
                {
                    y[j] = 0.0;
                }
                for (int j = 0; j < n; j++)
                {
                    tempV[j] = false;
                }
                double E = budget;
                for (int j = 0; j < n; j++)
                {
                    us = r2.NextDouble();
                    // Rank among the not yet chosen facilities, uniform in 1..n-j; n = 5, j = 0,
                    // us = 0.63 give floor(3.15)+1 = 4.
                    iter = (int)(Math.Floor(us * (n - j))) + 1;
                    int cntr = 0;
                    int k2 = 0;

                    // Walks the facilities, skipping chosen ones, until the iter-th unchosen one
                    // is reached: with facility 1 chosen and iter = 2, facility 0 counts 1, 1 is
                    // skipped and facility 2 counts 2.
                    while (true)
                    {
                        if (tempV[k2] == true) { k2++; }
                        else
                        {
                            if (++cntr == iter) break;
                            else k2++;
                        }
                    }
                    // Affordable level capped at 1: E = 10 and cost 4 give 2.5, capped to 1; a
                    // draw of 0.3 sets 0.3 and spends 1.2.
                    us = E / e[k2];
                    if (us >= 1) us = 1;
                    convert_u = r3.NextDouble();
                    S[0 , k2] = us * convert_u;
                    tempV[k2] = true;
                    E = E - S[0 , k2] * e[k2];
                }

                for (int j = 0; j < n; j++)
                {
                    y[j] = S[0 , j];
                    my_sum2 = my_sum2 + e[j] * y[j];
                }

                // A random point using under 95% of the budget is topped up greedily so the search
                // starts near full spending.
                if (my_sum2 / budget < 0.95)
                {
                    Upscaling2(y, budget, my_sum2, e, n, array, ni, a, d, q, c, c_p, Elapsetime, ElapsetimeArray, small_stepsize, large_stepsize);
                }
                for (int j = 0; j < n; j++)
                {
                    S[0 , j] = y[j];
                }
            }

            // Regular simplex: each vertex i adds the offset with p at coordinate i-1 and q
            // elsewhere to the start point.
            if (simplex_type != 1) {
                for (int i = 1; i < n + 1; i++)
                {
                    iptemp = -1000000000.0;
                    Vector_d(vector_d, const_p, const_q, n, i);
                    for (int j = 0; j < n; j++)
                    {
                        S[i, j] = S[0 , j] + vector_d[j];
                        if (iptemp < S[i, j]) 
                        {
                            iptemp = S[i, j];
                        }
                    }
                    accum = 0.0;
                    for (int j = 0; j < n; j++)
                    {
                        // Divides the vertex by its largest coordinate, so that coordinate becomes
                        // exactly 1 and the others scale with it.
                        S[i, j] /= iptemp;
                        accum = accum + S[i, j] * e[j];
                    }
                    // If the vertex spends at least the budget, it is scaled so that it spends
                    // exactly e_tot.
                    if (accum >= budget)
                    {
                        for (int k = 0; k < n; k++)
                        {
                            S[i, k] = S[i, k] * (budget / accum);
                        }
                    }
                }
            }
            else {
                // Axis-aligned simplex: vertex i raises coordinate i-1 of the start point by Z, is
                // divided by that raised value, then scaled to the budget if it spends at least
                // e_tot.
                for (int i = 1; i < n + 1; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        S[i, j] = S[0 , j];
                    }
                    S[i, i - 1] = S[0 , i - 1] + Z;
                    accum = 0.0;
                    iptemp = S[0 , i - 1] + Z;
                    for (int j = 0; j < n; j++)
                    {
                        S[i, j] /= iptemp;
                        accum = accum + S[i, j] * e[j];
                    }
                    if (accum >= budget)
                    {
                        for (int k = 0; k < n; k++)
                        {
                            S[i, k] = S[i, k] * budget / accum;
                        }
                    }
                }
            }
		}

		/// <summary>
		/// One restart of the search. Runs up to three phases of Nelder–Mead moves that maximize
		/// Cal_OFV; at each phase end the best vertex is adjusted to spend exactly e_tot, scored,
		/// and kept if best so far. Writes the best value and point into row start_no of
		/// BestSolMatrix and returns the value.
		/// </summary>
		private static double Simplex_Search(int n, int ni, double[] a, double[,] d, double[] q, double[] e, double[] c, int e_tot, int c_p, int start_no, double[,] BestSolMatrix, int[] CPLEX_counter, System.TimeSpan[] ElapsetimeArray, int MaxIterNo_phase1, int MaxIterNo_phase2, int MaxIterNo_phase3, int SEED, double small_stepsize, double large_stepsize) {

			int i, j, j2;
            // A simplex in n dimensions has n+1 vertices, stored as rows of St.
            int PS = n + 1;						// PS = Population Size depends on number of facilities n
			int[] index_array = new int[3];
			int index_x_s = 0, index_x_g = 0, index_x_gs = 0;
            double EPS = 0.00000001;
            double dif_obj_value = 0.0;
            double budget_rest;
            double temp;
            double[] obj_array = new double[n + 1];
            double[,] St = new double[PS, n];
            double[,] array_den = new double[n + 1, 2];
            for (i = 0; i < n; i++) {
                for (j = 0; j < 2; j++) {
                    array_den[i, j] = 0;
                }
            }
            double[,] array_e = new double[n, 2];
			// A. PRELIMINARIES.
            TimeSpan t2 = DateTime.Now - DateTime.Now;

			int PopSize = n + 1;
            double[] x = new double[n];
            double ZNumber = 0.0;
            double[] xLoc = new double[n];
            double[] x_max = new double[n];
            double[] x_min = new double[n];
            double[] x_ref = new double[n];
            double[] x_con = new double[n];
            double[] x_exp = new double[n];
            double[] x_final = new double[n];
            double f_ref = 0.0, f_exp = 0.0, f_con = 0.0, f_out, f_best, f_worst;
            double x_min_OFV = -10000000000.0;
			double g_min;
			double M=0.0;
			double z;
			double temp_x, temp_up, temp_budget;

			// B. SET COEFFICIENTS OF THE ALGORITHM.
            double rho = 1.0;									    //Reflection
            double sigma = 2.0;									    //Expansion
            double beta = 0.5;										//Outside and Inside Contraction
            double delta = 0.5;										//Shrinkage
            double Z = 1.0;											//Edge length of the initial simplex

			// Restart 2 uses SEED + 58, so each restart draws different random numbers.
			SEED = SEED + 29*start_no;							// To avoid using same stream of random decimals during restarts

			// C. START THE PHASES ITERATION
			int MaxNo_of_phases = 3;
			int[] TermIterNo = new int[3];
			int iter_phase = 0;
			int x_mincntr = 0;
			// Index of the vertex last replaced by a reflection; 99 only matters before any
			// reflection has happened.
			int last_ref_index = 99;
			bool is_convergence_reached = false;

			// Set the iteration termination parameters for each phase.
			int iter_limit = MaxIterNo_phase1;

			int iter_phase2=0;
			Moves Last_Move_Type = Moves.None, Second_Last_Move_Type = Moves.Void;
            double St_of_s = 0.0, St_of_gs = 0.0;
            Generate_initial_simplex(St, n, e, q, e_tot, SEED, start_no, Z, array_den, ni, a, d, c, c_p, t2, ElapsetimeArray, small_stepsize, large_stepsize);
			// Per-phase iteration counter; it is reset to 0 at every phase end so the next phase
			// gets its own limit.
			while (++iter_phase2 <= iter_limit)
			{
				is_convergence_reached=false;
				
				// At the start of a phase every vertex is new and is scored.
				if (Last_Move_Type == Moves.None) {
					for (i=0; i<PopSize; i++) {
						for (j=0; j<n; j++) { x[j] = St[i,j]; }
						obj_array[i] = Cal_OFV(x, array_den, n, ni, a, d, q, e_tot, e, c, c_p, t2, ElapsetimeArray, small_stepsize, large_stepsize);
						CPLEX_counter[0]++;
					}
				}
				else if (Last_Move_Type == Moves.Shrinkage) {	// for shrinkage all points but x_s have changed
					for (i=0; i<PopSize; i++) {
						if (i == index_x_s) continue;
						for (j=0; j<n; j++) { x[j] = St[i,j]; }
						obj_array[i] = Cal_OFV(x, array_den, n, ni, a, d, q, e_tot, e, c, c_p, t2, ElapsetimeArray, small_stepsize, large_stepsize);
						CPLEX_counter[0]=CPLEX_counter[0]+1;
					}
				}
				else if (Last_Move_Type == Moves.Reflection) {
					if (Second_Last_Move_Type != Moves.Void) j2=index_x_gs; else j2=index_x_g;
					St_of_gs = obj_array[j2];
					obj_array[j2] = St_of_s = f_ref;
				}
				else if (Last_Move_Type == Moves.Expansion) {
					St_of_gs = obj_array[index_x_gs];
					obj_array[index_x_gs] = St_of_s = f_exp;
				}
				else if (Last_Move_Type == Moves.OutContraction || Last_Move_Type == Moves.InContraction) {
					St_of_gs = obj_array[index_x_gs];
					obj_array[index_x_gs] = St_of_s = f_con;
				}
				// Stagnation test: if the replaced vertex's value changes by under 1e-8 for more
				// than n+3 consecutive single-vertex moves, the phase counts as converged.
				if ((Last_Move_Type!=Moves.None) && (Last_Move_Type != Moves.Shrinkage)) {
					dif_obj_value = St_of_s - St_of_gs;
					if (dif_obj_value < EPS && dif_obj_value  > -EPS) {
						x_mincntr++;
						if (x_mincntr > n+3) { 
							is_convergence_reached = true;
							x_mincntr = 0;
						}
					}
					else x_mincntr = 0;
				}

				// Find the best and the worst of the points in the current population of the simplex.
				if (is_convergence_reached == false) {
					// Since the search maximizes, the largest value is the best vertex
					// (index_x_s), the smallest the worst (index_x_gs) and the second smallest
					// index_x_g. x_max holds the worst vertex and x_min the best.
					Find_Indices_MaxMinSec(obj_array, PopSize, index_array);
					index_x_s = index_array[0];
					index_x_g = index_array[2];
					index_x_gs = index_array[1];
					for (j=0; j<n; j++) {
						x_max[j] = St[index_x_gs,j];
						x_min[j] = St[index_x_s,j];
					}
				}

				// Check whether the termination criteria are fulfilled
				if (is_convergence_reached == false) {
					// The distance test starts only after 10 iterations of a phase.
					if (iter_phase2 > 10) is_convergence_reached = Termination_for_CurrentPhase(St, x_min, index_x_s, PopSize, n, iter_phase);
				}
				
				if (is_convergence_reached || iter_phase2 == iter_limit) {	// A PHASE HAS CONVERGED.
					TermIterNo[iter_phase] =iter_phase2;
					System.Console.WriteLine("Phase {0} of Run No.{1} ends with {2} iterations.", iter_phase+1, start_no+1, iter_phase2);
					g_min = 0;
					for (j=0; j<n; j++) {g_min = g_min + x_min[j] * e[j]; x[j] = x_min[j];}
					// Over budget: every coordinate is lowered by excess/(n*e[j]), spreading the
					// excess evenly. For n = 2, e = (2,4) and excess 4, the levels drop by 1 and
					// 0.5, a cost drop of 2 + 2 = 4.
					if (g_min > e_tot) {
						for (j=0; j<n; j++) { x[j] = x[j] - (g_min-e_tot)/(n*e[j]); }
						M = Cal_OFV(x, array_den, n, ni, a, d, q, e_tot, e, c, c_p, t2, ElapsetimeArray, small_stepsize, large_stepsize);
						CPLEX_counter[0]=CPLEX_counter[0]+1;
					}
					else if (e_tot > g_min) {
						for (j=0; j<n; j++) {
							temp_x = x[j];
							temp_up = 1.0-temp_x;
							temp_budget = (e_tot-g_min)/e[j];
							if (temp_up <= temp_budget) z = temp_up; else z=temp_budget;
							// A zero increase leaves x equal to the best vertex, so its stored
							// value is reused without a CPLEX call.
							if (z > -EPS && z < EPS) array_e[j,0] = obj_array[index_x_s];
							else {
								x[j] = x[j]+z;
								array_e[j,0] = Cal_OFV(x, array_den, n, ni, a, d, q, e_tot, e, c, c_p, t2, ElapsetimeArray, small_stepsize, large_stepsize);
								CPLEX_counter[0]=CPLEX_counter[0]+1;
								x[j] = temp_x;
							}
							array_e[j,1] = j;
						}
						SortArray(array_e,n);
						for (i=0; i<n; i++) {
							j2 = Convert.ToInt32(array_e[i,1]);
							temp_up = 1.0-x[j2];
							temp_budget = (e_tot-g_min)/e[j2];
							if (temp_up <= temp_budget) z = temp_up; else z = temp_budget;   
							x[j2] = x[j2]+z;
							g_min = g_min + z*e[j2];
							budget_rest = e_tot - g_min;
							if (budget_rest > -EPS && budget_rest < EPS) break;
						}
						M = Cal_OFV(x, array_den, n, ni, a, d, q, e_tot, e, c, c_p, t2, ElapsetimeArray, small_stepsize, large_stepsize);
						CPLEX_counter[0]=CPLEX_counter[0]+1;
					}
					else M = obj_array[index_x_s];

					// Keeps the best adjusted point over all phases of this restart in x_final.
					if (M > x_min_OFV)
					{
						for (j=0; j<n; j++) {
							x_final[j] = x[j];
						}
						x_min_OFV=M;
					}
					// For phases 1 and 2 the simplex is rebuilt around the adjusted point as an
					// axis-aligned simplex with edge Z halved (0.5, then 0.25), and delta rises to
					// 0.7, then 0.9.
					if (iter_phase < MaxNo_of_phases - 1) {
						Z = Z / 2.0;
						delta = delta + 0.2;
						for (j = 0; j < n; j++) {
							St[0,j] = x[j];
						}
						for (i = 1; i < PopSize; i++) {
							for (j = 0; j < n; j++) {
								if (j == i-1) St[i,j] = x[j] + Z;
								else St[i,j] = x[j];
							}
						}
						TermIterNo[iter_phase] = iter_phase2;
						// Multipliers and step counters restart at zero so the penalties of one
						// phase do not carry into the next.
						for (j=0; j<n+1; j++) {
							array_den[j,0] = 0.0;
							array_den[j,1] = 0.0;
						}
						iter_phase++;
						if (iter_phase == 1) iter_limit = MaxIterNo_phase2;
						else if (iter_phase == 2) iter_limit = MaxIterNo_phase3;
					}
					else break;
					// Reset to 0 so the pre-increment in the loop condition starts the new phase
					// at 1; None forces a full evaluation.
					iter_phase2 =0;
					Last_Move_Type = Moves.None;
					Second_Last_Move_Type = Moves.Void;
				}
				else {
					// Centroid of all vertices except the worst: (sum - x_max)/n, each coordinate
					// clamped below at ZNumber (0).
					for (j=0; j<n; j++) { temp = 0.0; for (i=0; i<PopSize; i++) { temp = temp + St[i,j]; } xLoc[j] = (temp-x_max[j])/(n); if (xLoc[j] < ZNumber) xLoc[j] = ZNumber; }
					// Reflection of the worst vertex through the centroid. Worst (1,0) and others
					// (0,0),(0,1) give centroid (0,0.5) and x_ref (-1,1), clamped to (0,1).
					for (j=0; j<n; j++) { x_ref[j] = xLoc[j] + rho * (xLoc[j] - x_max[j]); if (x_ref[j] < ZNumber) x_ref[j] = ZNumber; }
					f_best = obj_array[index_x_s];
					f_ref = Cal_OFV(x_ref, array_den, n, ni, a, d, q, e_tot, e, c, c_p, t2, ElapsetimeArray, small_stepsize, large_stepsize);
					CPLEX_counter[0]=CPLEX_counter[0]+1;
					f_out = obj_array[index_x_g];
					// A reflection between the second-worst and the best value replaces the worst
					// vertex.
					if (f_ref >= f_out && f_ref <= f_best) {
						Last_Move_Type = Moves.Reflection;
						for (j=0; j<n; j++) { St[index_x_gs,j] = x_ref[j]; }
						Second_Last_Move_Type = Moves.Reflection;
						last_ref_index = index_x_gs;
					}
					else if (f_ref > f_best)
					{
						// x_ref beats the best vertex, so a point twice as far from the centroid
						// is tried.
						for (j=0; j<n; j++) { x_exp[j] = xLoc[j] + sigma * (x_ref[j] - xLoc[j]); if (x_exp[j] < ZNumber) x_exp[j] = ZNumber; }
						f_exp = Cal_OFV(x_exp, array_den, n, ni, a, d, q, e_tot, e, c, c_p, t2, ElapsetimeArray, small_stepsize, large_stepsize);
						CPLEX_counter[0]=CPLEX_counter[0]+1;
						if (f_exp > f_best) {
							Last_Move_Type = Moves.Expansion;
							for (j=0; j<n; j++) { St[index_x_gs,j] = x_exp[j]; }
							Second_Last_Move_Type = Moves.Expansion;
						}
						else if (f_exp <= f_best && (Second_Last_Move_Type != Moves.Reflection || last_ref_index != index_x_gs)) {
							Last_Move_Type = Moves.Reflection;
							for (j=0; j<n; j++) {St[index_x_gs,j] = x_ref[j]; }
							Second_Last_Move_Type = Moves.Reflection;
							last_ref_index = index_x_gs;
						}
						else {
							Second_Last_Move_Type = Moves.Void;
							Last_Move_Type = Moves.Reflection;
							for (j=0; j<n; j++) { St[index_x_g,j] = x_ref[j]; }
							last_ref_index = index_x_g;
						}
					}
					else {
						// Here x_ref is below the second-worst value, so a contraction is tried.
						f_worst = obj_array[index_x_gs];
						if (f_ref <= f_out)
						{
							// x_ref beats the worst vertex: outside contraction halfway between
							// the centroid and x_ref, accepted if it is at least as good as x_ref.
							if (f_ref > f_worst) {
								for (j=0; j<n; j++) {
									x_con[j] = xLoc[j] + beta * (x_ref[j] - xLoc[j]); if (x_con[j] < ZNumber) x_con[j] = ZNumber;
								}       
								f_con = Cal_OFV(x_con, array_den, n, ni, a, d, q, e_tot, e, c, c_p, t2, ElapsetimeArray, small_stepsize, large_stepsize);
								CPLEX_counter[0]=CPLEX_counter[0]+1;
								if (f_con >= f_ref) {
									Last_Move_Type = Moves.OutContraction;
									for (j=0; j<n; j++) { St[index_x_gs,j] = x_con[j]; }
									Second_Last_Move_Type = Moves.OutContraction;
									// Skips the shrinkage below, which otherwise would follow an
									// accepted contraction.
									continue;
								}
							}
							else if (f_ref <= f_worst) {
								for (j=0; j<n; j++) {
									x_con[j] = xLoc[j] + beta * (x_max[j] - xLoc[j]); if (x_con[j] < ZNumber) x_con[j] = ZNumber;
								}   
								f_con = Cal_OFV(x_con, array_den, n, ni, a, d, q, e_tot, e, c, c_p, t2, ElapsetimeArray, small_stepsize, large_stepsize);
								CPLEX_counter[0]=CPLEX_counter[0]+1;
								if (f_con > f_worst) {
									Last_Move_Type = Moves.InContraction;
									for (j=0; j<n; j++) { St[index_x_gs,j] = x_con[j]; }
									Second_Last_Move_Type = Moves.InContraction;
									continue;
								}
							}
						}
						// Every vertex moves toward the best vertex x_min by factor delta and is
						// clamped at 0; the best vertex itself stays put.
						Last_Move_Type = Moves.Shrinkage;
						for (i = 0; i < PopSize; i++) {
							for (j=0; j<n; j++) { 
								St[i,j] = x_min[j] + delta*(St[i,j]-x_min[j]); if (St[i,j] < ZNumber) St[i,j] = ZNumber;
							}
						}
						Second_Last_Move_Type = Moves.Shrinkage;
					}
				}
            }
            // Stores this restart's result: x_final in columns 1..n and its value in column 0.
            for (j=0; j<n; j++) { BestSolMatrix[start_no, j+1] = x_final[j];}
			BestSolMatrix[start_no, 0] = x_min_OFV;
			return (x_min_OFV);
		}
    }
}
