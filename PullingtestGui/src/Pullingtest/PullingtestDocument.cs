using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Pullingtest;

namespace Pullingtest
{
	/// <summary>
	/// Thrown when a collector file yields no data point. filename holds the file that was read.
	/// </summary>
	public class CollectorFileEmptyException : IOException
	{
		public string filename;
		
		public CollectorFileEmptyException() {}
        public CollectorFileEmptyException(string message) : base(message) {}
		public CollectorFileEmptyException(string message, string filename) : base(message) {
			this.filename = filename;
		}
    }

	/// <summary>
	/// Immutable once built. BinaryFormatter stores the private field names, so renaming them
	/// breaks loading of saved files.
	/// </summary>
	[Serializable()]
	public class PullingtestDataPoint
	{
		readonly private double inclinationX;
		readonly private double inclinationY;
		readonly private double force;
		
		public double InclinationX
		{
			get { return inclinationX;}
		}
		public double InclinationY
		{
			get { return inclinationY;}
		}
		public double Force
		{
			get { return force;}
		}
				
		/// <summary>
		/// Create new datapoint
		/// </summary>
		/// <param name="inclinationX">inclination value x-axis</param>
		/// <param name="inclinationY">inclination value y-axis</param>
		/// <param name="force">force in Newton</param>
		public PullingtestDataPoint(double inclinationX, double inclinationY, double force) {
			this.inclinationX = inclinationX;
			this.inclinationY = inclinationY;
			this.force = force;
		}
	}

	[Serializable()]
	public class PullingtestDataPointList : List<PullingtestDataPoint>
	{
		public PullingtestDataPointList() : base() {}
        public PullingtestDataPointList(int capacity) : base(capacity) {}
        public PullingtestDataPointList(IEnumerable<PullingtestDataPoint> collection)
            : base(collection)
        {

        }
		
		/// <summary>
		/// Compute inclination using pythagoras
		/// </summary>
		/// <param name="elem">Datapoint with inclination values</param>
		/// <returns>Inclination of the datapoint within the list</returns>
		public double Inclination(PullingtestDataPoint elem) {
			// IndexOf compares by reference, so elem must be an object held in this list. Any
			// other object gives -1, and the call throws.
			return Inclination(IndexOf(elem));
		}
		
		/// <summary>
		/// Compute inclination using pythagoras
		/// </summary>
		/// <param name="index">Index of datapoint in pointlist</param>
		/// <returns>Inclination</returns>
		public double Inclination(int index) {
			if (index < 0 || Count <= index)
                throw new ArgumentOutOfRangeException("index", "Index was out of range. Must be non-negative " +
                                                               " and less than the size of the collection.");
			
			// The first point is the zero reference. Example: first (0.1, 0.2) and point (0.4,
			// 0.6) give sqrt(0.09 + 0.16) = 0.5.
			double defaultX = this[0].InclinationX;
			double defaultY = this[0].InclinationY;

			/*
			 * use 2D Pythagoras:
			 * w = sqrt( pow(x0-x,2) + pow(y0-y,2)
			 */
			double result = Math.Sqrt( Math.Pow(this[index].InclinationX - defaultX, 2.0) + 
			                   Math.Pow(this[index].InclinationY - defaultY, 2.0));
			return result;
		}
		
		/// <summary>
		/// Calculate the maximum inclination within a pointlist
		/// </summary>
		/// <returns>Maximum inclination or zero if pointlist is empty</returns>
		public double MaxInclination() {
			// Inclination is never negative, so starting at 0 loses no maximum. An empty list
			// returns 0.
			double m = 0.0;
			for (int i=0;i < Count;i++)
				if (Inclination(i) > m)
					m = Inclination(i);
			return m;
		}

		/// <summary>
		/// Reduce the points of the datalist to the storngest corresponding to
		/// the rounded inclination value. The inclination can be rounded depending
		/// on the requested resolution.
		/// </summary>
		/// <param name="dpl">Dataset to work with</param>
		/// <param name="res">Inclination precision. The value used is rounded to 
		/// this precision to group the points</param>
		public static void ForceRarefaction(PullingtestDataPointList dpl, int res) {
			// Snapshot to enumerate while points are removed from dpl.
			PullingtestDataPointList testlist = new PullingtestDataPointList(dpl);

			Dictionary<double,PullingtestDataPoint> r = new Dictionary<double, PullingtestDataPoint>();
			foreach (PullingtestDataPoint dp in dpl)
			{
				// Groups by inclination rounded to res decimals; Math.Round accepts res only from
				// 0 to 15. With res 1, both 0.26 and 0.34 fall into 0.3.
				double rounded = Math.Round(dpl.Inclination(dp), res);

				// The strict comparison keeps the earlier point when forces tie.
				if (!r.ContainsKey(rounded) || r[rounded].Force < dp.Force) {
					r[rounded] = dp;
				}
			}
			
			// remove all values, which do not have the greatest force (mostly one)
			foreach (PullingtestDataPoint dp in testlist)
			{
				if (!r.ContainsValue(dp)) {
					dpl.Remove(dp);
				}
			}
		}

		/// <summary>
		/// Takes all but the first halft of the values and checks for repitition in a constant curve.
		/// this also appears at the end of the values stream after the force is removed and which is 
		/// marks as error state.
		/// </summary>
		/// <param name="dpl">A list of points.</param>
		public static void SpikeElimination(PullingtestDataPointList dpl)
		{
			int searchIndex = 0;
			int switchOffIndex = 0;
			
			// Six equal forces in a row within the second half mark the switch-off, and everything
			// from the first of them is cut. Example: equal forces at indices 10 to 15 give i = 15
			// and removal from index 10 on.
			for (int i=dpl.Count / 2; i < dpl.Count; i++)
			{
				// Reached only with fewer than two points, where i-1 would be -1.
				if (i == 0)
					continue;
				
				if (dpl[i].Force == dpl[i-1].Force) {
					searchIndex++;
					if (searchIndex == 5) {
						switchOffIndex = i - 5;
						break;					
					}
				} else {
					searchIndex = 0;
				}
			}
			
			// 0 means no run was found.
			if (switchOffIndex != 0)
				dpl.RemoveRange(switchOffIndex, dpl.Count - switchOffIndex);
		}
		public static void Filter(PullingtestDataPointList dpl) {
		}
		
		/// <summary>
		/// Reads tab-separated lines with exactly four fields: X, Y, an unused column and force.
		/// Other lines are skipped. The first unparsable number ends reading and keeps the points
		/// read before it.
		/// </summary>
		public void ImportCollectorFormat(string filename) {
			if (!File.Exists(filename))
				throw new FileNotFoundException("Import: File not found", filename);

			PullingtestDataPointList templist = new PullingtestDataPointList();
            StreamReader streamReader = File.OpenText(filename);

            string line = "";
            while ((line = streamReader.ReadLine()) != null) {

                string[] values = line.Split(new Char[] {'\t'});

                if (values.Length == 4)
                {
                    double x = 0.0, y = 0.0, force = 0.0;
                    try
                    {
                        x = Double.Parse(values[0],
                               System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        y = Double.Parse(values[1],
                               System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        force = Double.Parse(values[3],
                                    System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    }
                    catch
                    {
                        break;
                    }

                    templist.Add(new PullingtestDataPoint(x, y, force));
                }
            }
            streamReader.Close();

			// Checked before Clear, so a file without points leaves the current content untouched.
			if (templist.Count == 0)
				throw new CollectorFileEmptyException("Collector file is empty", filename);
			
			// copy the content without changing the referenced list
			Clear();
			foreach (PullingtestDataPoint dp in templist)
				Add(dp);
		}
		public double CalculateFmax() {
			return 0.0;
		}
	}
	
	/// <summary>
	/// Field container for BinaryFormatter. Field names and types make up the file format.
	/// </summary>
	[Serializable()]
	public class PullingtestFileDocument
	{
		public PullingtestDataPointList RawData;
		public PullingtestDataPointList WorkingData;
		
        public double UservalueHk;
        public double UservalueDeltah;
        public double UservalueL;
        public double UservalueCw;
        public double UservalueVw; 		
		public double UservalueCrownarea;
        public double UservalueHcrowncenter;
		
		public PullingtestFileDocument()
		{
		}
	}

	/// <summary>
	/// Only these types can be created while loading; any other type name throws. The assembly name
	/// is ignored. A new type stored in a document must be added here.
	/// </summary>
	sealed class PullingtestFileBinder : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			if (typeName == typeof(PullingtestFileDocument).FullName)
				return typeof(PullingtestFileDocument);
			if (typeName == typeof(PullingtestDataPointList).FullName)
				return typeof(PullingtestDataPointList);
			if (typeName == typeof(PullingtestDataPoint).FullName)
				return typeof(PullingtestDataPoint);
			if (typeName == typeof(PullingtestDataPoint[]).FullName)
				return typeof(PullingtestDataPoint[]);
			throw new SerializationException("Unexpected type in document file: " + typeName);
		}
	}

	/// <summary>
	/// Each user value setter raises DataChanged only when the value actually changes.
	/// </summary>
	public class PullingtestDocument
	{
        public PullingtestDataPointList rawData;
        public PullingtestDataPointList workingData;

        public PullingtestDataPointList RawData { get { return rawData; } }
        public PullingtestDataPointList WorkingData { get{ return workingData; } }
		
		private double uservalueHk;
		public double UservalueHk 
		{
			get { return uservalueHk; }
			set {
				if (uservalueHk != value) {
					uservalueHk = value;
					OnDataChanged();
				}
			}
		}
		private double uservalueDeltah;
		public double UservalueDeltah 
		{
			get { return uservalueDeltah; }
			set {
				if (uservalueDeltah != value) {
					uservalueDeltah = value;
					OnDataChanged();
				}
			}
		}
		private double uservalueL;
		public double UservalueL 
		{
			get { return uservalueL; }
			set {
				if (uservalueL != value) {
					uservalueL = value;
					OnDataChanged();
				}
			}
		}
		private double uservalueCw;		
		public double UservalueCw 
		{
			get { return uservalueCw; }
			set {
				if (uservalueCw != value) {
					uservalueCw = value;
					OnDataChanged();
				}
			}
		}
		private double uservalueVw;
		public double UservalueVw 
		{
			get { return uservalueVw; }
			set {
				if (uservalueVw != value) {
					uservalueVw = value;
					OnDataChanged();
				}
			}
		}
		private double uservalueCrownarea;
		public double UservalueCrownarea 
		{
			get { return uservalueCrownarea; }
			set {
				if (uservalueCrownarea != value) {
					uservalueCrownarea = value;
					OnDataChanged();
				}
			}
		}
		private double uservalueHcrowncenter;
		public double UservalueHcrowncenter 
		{
			get { return uservalueHcrowncenter; }
			set {
				if (uservalueHcrowncenter != value) {
					uservalueHcrowncenter = value;
					OnDataChanged();
				}
			}
		}
        public double Fmax()
        {
            return fmax;
        }
        public double Alpha()
        {
            // Radians. Example: Hk 10, Deltah 2 and L 8 give atan(1) ≈ 0.785. An L of 0 gives
            // ±π/2, or NaN when Hk equals Deltah.
            return Math.Atan((UservalueHk - UservalueDeltah) / UservalueL);
        }
        public double M_max () {
            // Example: Fmax 10000, Hk 10 and Alpha 0.785 give 10000 * 10 * 0.707 ≈ 70711.
            return Fmax() * UservalueHk * Math.Cos(Alpha());
        }
        public double M_wind()
        {
            double density = 1.2; // density of air (constant)
            // Example: crown area 50, Vw 30, Cw 0.25 and crown center 12 give 50 * 0.6 * 900 *
            // 0.25 * 12 = 81000.
            return UservalueCrownarea * (density / 2) * UservalueVw * UservalueVw * UservalueCw * UservalueHcrowncenter;
        }
        public double SF()
        {
            // A zero M_wind gives Infinity or NaN, not an exception.
            return M_max() / M_wind();
        }
		
        public event EventHandler DataChanged;

        protected void OnDataChanged()
        {
            if (DataChanged != null)
            {
                DataChanged(this, EventArgs.Empty);
            }
        }
		public PullingtestDocument() 
		{
            rawData = new PullingtestDataPointList();
            workingData = new PullingtestDataPointList();
		}
		
		/// <summary>
		/// The cache key is the GetHashCode of the workingData instance, not its content. Only a
		/// new list invalidates the cache; in-place changes keep the old result.
		/// </summary>
		private double fmax_cached = -1.0;
		private int fmax_cache_hash;
		/// <summary>
		/// Calculate the phi shift for force f with the given maximum force.
		/// </summary>
		/// <param name="f">Force</param>
		/// <param name="fmax">Maximum force</param>
		/// <returns>Phi shift</returns>
		public double CalcPhi(double f, double fmax) {
			// Zero force gives 0. fmax must be non-zero.
			return (1.0/3.0 * Math.Tan( 1.359064963305246 * (f / fmax))
				+ 1.0/2.0     * (f/fmax) * (f/fmax)
				- 0.1         * (f/fmax));
		}
		
		/// <summary>
		/// Calculates the error of computing Phi from force with a guessing fmax
		/// </summary>
		/// <param name="fmax">The force</param>
		/// <returns>The error</returns>
		private double ErrorWhenFmaxIs(double fmax) {
			double error = 0.0;
			{
				double inclinationvalue;
				double calc_phi;
				for (int i=0; i < workingData.Count; i++) {
					// The force goes into CalcPhi, and the result is compared with the inclination
					// relative to the first point. An empty list gives error 0.
					inclinationvalue = workingData[i].Force;
					
					calc_phi = CalcPhi(inclinationvalue, fmax);
					
					error += Math.Abs(calc_phi - workingData.Inclination(i));
				}
			}
			return error;
		}
		/// <summary>
		/// Calculates the fmax value in small steps from last rawdata value. It gently
		/// walks to fmax and tries to use all values to get best error ever to predict phi
		/// shift.
		/// </summary>
		public double fmax {
			get { return SearchFmax(); }
		}
		/// <summary>
		/// Tries 1000 candidates starting at the last point's force and rising by 1% of it.
		/// Example: a last force of 5000 gives step 50 and candidates 5000 to 54950. On equal error
		/// the lowest candidate wins. A last force of 0 makes every candidate 0.
		/// </summary>
		private double SearchFmax() {

			// return cached value if the data is unchanged
            if (workingData.GetHashCode() == fmax_cache_hash)
            {
                return fmax_cached;
            }
            if (workingData.Count == 0) {
                throw new InvalidOperationException();
            }

			// start searching from last datapoint
			double fmax = workingData[workingData.Count-1].Force;
			
			// define the size of steps until full range is searched(len(100))
			double stepsize = fmax / 100;
			
			double bestfmax = fmax;
			double besterror = ErrorWhenFmaxIs(fmax);
			
			for (int i=0; i < 1000; i++)
			{
				double e = ErrorWhenFmaxIs(fmax);
				
				if (e < besterror) {
					bestfmax = fmax;
					besterror = e;
				}
				
				fmax += stepsize;
			}
			fmax_cached = bestfmax;
            fmax_cache_hash = workingData.GetHashCode();
			return bestfmax;
		}
		
        public void ImportCollectorFormat(string file)
        {
            // rawData keeps its instance, because the import refills the list in place.
            rawData.ImportCollectorFormat(file);

            // The fresh copy gives workingData a new identity, which invalidates the fmax cache.
            workingData = new PullingtestDataPointList(rawData);
            PullingtestDataPointList.Filter(workingData);

            OnDataChanged();
        }

        public void AddRawLine(PullingtestDataPoint dp)
        {
            rawData.Add(dp);

            workingData = new PullingtestDataPointList(rawData);
            PullingtestDataPointList.Filter(workingData);

            OnDataChanged();
        }
		/// <summary>
		/// BinaryFormatter writes the whole object graph, so both lists are stored in full.
		/// </summary>
		public static void Save(PullingtestDocument document, string savefilename)
		{
			PullingtestFileDocument file = new PullingtestFileDocument();
			file.WorkingData = document.WorkingData;
			file.RawData = document.RawData;
			file.UservalueHk = document.UservalueHk;
			file.UservalueDeltah = document.UservalueDeltah;
			file.UservalueL = document.UservalueL;
			file.UservalueCw = document.UservalueCw;
			file.UservalueVw = document.UservalueVw;
			file.UservalueCrownarea = document.UservalueCrownarea;
			file.UservalueHcrowncenter = document.UservalueHcrowncenter;
			
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binaryFormatter1 =
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            FileStream fileStream1 = new FileStream(savefilename, FileMode.Create);
            binaryFormatter1.Serialize(fileStream1, file);
            fileStream1.Close();
		}
		public static void Load(PullingtestDocument document, string loadfilename) 
		{
			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binaryFormatter1 = 
				new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			binaryFormatter1.Binder = new PullingtestFileBinder();
			FileStream fileStream1 = new FileStream(loadfilename, FileMode.Open);
			PullingtestFileDocument file = (PullingtestFileDocument)
			                               binaryFormatter1.Deserialize(fileStream1);
			fileStream1.Close();
			
			// Assigned to the fields because the properties are read-only. The new instances also
			// invalidate the fmax cache.
			document.workingData = file.WorkingData;
			document.rawData = file.RawData;
			document.UservalueHk = file.UservalueHk;
			document.UservalueDeltah = file.UservalueDeltah;
			document.UservalueL = file.UservalueL;
			document.UservalueCw = file.UservalueCw;
			document.UservalueVw = file.UservalueVw;
			document.UservalueCrownarea = file.UservalueCrownarea;
			document.UservalueHcrowncenter = file.UservalueHcrowncenter;
			
			// The setters fire only for changed values, so this call tells listeners about the new
			// lists even when no user value changed.
			document.OnDataChanged();
		}
	}
}
