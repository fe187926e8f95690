/*
 * Program entry point: passes a new SiteDefterSektoru and the arguments to Baslat.Calistir,
 * returning its exit code.
 */
using System;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SiteDefter
{
	public static class Giris
	{
		/// <summary>
		/// WPF windows need the main thread in a single-threaded apartment.
		/// </summary>
		[STAThread]
		public static int Main(string[] args)
		{
			return Baslat.Calistir(new SiteDefterSektoru(), args);
		}
	}
}
