// Stand-in for the Accord.Statistics package, which is not served for net10.0. Only the members
// PgmlEngine calls; the numerical work is handed on to MathNet.Numerics.
using MathNet.Numerics.LinearAlgebra;

namespace Accord.Statistics
{
    public static class Measures
    {
        /// <summary>Sample covariance (divided by n - 1) of the rows of a matrix.</summary>
        public static double[][] Covariance(double[][] matrix)
        {
            var m = Matrix<double>.Build.DenseOfRowArrays(matrix);
            var centred = m - Matrix<double>.Build.Dense(m.RowCount, m.ColumnCount,
                (i, j) => m.Column(j).Sum() / m.RowCount);
            return (centred.TransposeThisAndMultiply(centred) / (m.RowCount - 1)).ToRowArrays();
        }
    }
}

namespace Accord.Statistics.Distributions.Multivariate
{
    public class MultivariateNormalDistribution
    {
        static readonly Random Seeds = new Random(1);
        readonly Vector<double> mean;
        readonly Matrix<double> lower;
        readonly double logNormaliser;
        readonly Matrix<double> precision;
        readonly Random random;

        public MultivariateNormalDistribution(double[] mean, double[,] covariance)
            : this(mean, Matrix<double>.Build.DenseOfArray(covariance)) { }

        public MultivariateNormalDistribution(double[] mean, double[][] covariance)
            : this(mean, Matrix<double>.Build.DenseOfRowArrays(covariance)) { }

        MultivariateNormalDistribution(double[] mean, Matrix<double> covariance)
        {
            this.mean = Vector<double>.Build.DenseOfArray(mean);
            var cholesky = covariance.Cholesky();
            lower = cholesky.Factor;
            precision = covariance.Inverse();
            logNormaliser = -0.5 * (mean.Length * Math.Log(2 * Math.PI) + cholesky.DeterminantLn);
            lock (Seeds) random = new Random(Seeds.Next());
        }

        public double[] Generate()
        {
            var z = Vector<double>.Build.Dense(mean.Count);
            for (int i = 0; i < z.Count; i++)
                z[i] = MathNet.Numerics.Distributions.Normal.Sample(random, 0, 1);
            return (mean + lower * z).ToArray();
        }

        public double[][] Generate(int samples)
        {
            var result = new double[samples][];
            for (int i = 0; i < samples; i++) result[i] = Generate();
            return result;
        }

        public double ProbabilityDensityFunction(params double[] x)
        {
            var d = Vector<double>.Build.DenseOfArray(x) - mean;
            return Math.Exp(logNormaliser - 0.5 * d.DotProduct(precision * d));
        }
    }
}
