using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Data.Common;
using System.Text;

namespace WelroTra.BusinessLayer.DataLayer
{
    /// <summary>
    /// Every instance shares one static connection, and each constructor replaces it with a new
    /// one. MainConnection is therefore the connection made by the latest instance. The count
    /// of live instances lets the last one to be disposed release it.
    /// </summary>
    internal abstract class DataLayerBase : IDisposable
    {
        //variables
        static SqlConnection _mainConnection;
        static int _liveInstances;
        bool _isDisposed;

        #region constructor
        public DataLayerBase()
        {
            InitClass();
        }
        #endregion

        #region public properties
        public static SqlConnection MainConnection
        {
            get { return _mainConnection; }
        }
        #endregion

        /// <summary>
        /// Trims the string, then maps code points 1609 and 1740 to 1610 and 1706 and 1705 to 1603.
        /// Letter variants are stored and compared alike this way. Null comes back as null.
        /// </summary>
        public static string ReplaceInvalidCharachters(string str)
        {
            if (str != null)
            {
                StringBuilder sb = new StringBuilder(str.Trim());
                for (int i = 0; i < sb.Length; i++)
                {
                    if (sb[i] == 1609 || sb[i] == 1740) sb[i] = (char)1610;
                    if (sb[i] == 1706 || sb[i] == 1705) sb[i] = (char)1603;

                }
                str = sb.ToString();
            }
            return str;
        }

        private void InitClass()
        {
            _mainConnection = new SqlConnection();
            // The "WelroTra" connection string of the calling program's config; the fixed text is
            // only the default where none is given.
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["WelroTra"];
            _mainConnection.ConnectionString = setting != null ? setting.ConnectionString : "Data Source=203.0.113.50\\Sql;Initial Catalog=WelroTra;User ID=appuser;Password=YOUR_PASSWORD";
            _isDisposed = false;
            System.Threading.Interlocked.Increment(ref _liveInstances);
        }

        #region IDisposable Implementation
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing the last live instance disposes and nulls the shared connection, so
        /// MainConnection stays null until another instance is constructed. The others leave it to
        /// the instances still in use.
        /// </summary>
        protected virtual void Dispose(bool bIsDisposing)
        {
            if (!_isDisposed)
            {
                if (System.Threading.Interlocked.Decrement(ref _liveInstances) == 0 && bIsDisposing)
                {
                    _mainConnection.Dispose();
                    _mainConnection = null;
                }
            }
            _isDisposed = true;
        }

        #endregion
    }
}
