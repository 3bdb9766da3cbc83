namespace FenvaNo.Info
{
	/// <summary>
	/// To feed the equeueu adapters with right paths.
	/// </summary>
	public class AppDirectoryInfo
	{
		/// <summary>
		/// Path of directory where desktop logs may be created (CommonApplicationData);
		/// </summary>
		private string _commAppData;
		/// <summary>
		/// These are plain holders with no checks, and they stay null until the caller sets them.
		/// </summary>
		public string CommAppData { get { return _commAppData; } set { _commAppData = value; } }
		/// <summary>
		/// Current working directory.
		/// </summary>
		private string _cwd;
		public string Cwd { get { return _cwd; } set { _cwd = value; } }
		/// <summary>
		/// Apps base dir.
		/// </summary>
		private string _basedir;
		public string BaseDirectory { get { return _basedir; } set { _basedir = value; } }
	} // Class
} // Namespace
