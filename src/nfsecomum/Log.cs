using System;
using System.IO;

namespace nfsecomum
{
	public static class Log
	{
		private const string ARQUIVO = "log_integrador.txt";
		private static readonly object trava = new object();

		// GRAVA A LINHA COM DATA E HORA NO LOG DO DIRETORIO DE TRABALHO
		public static void WriteLine(string linha)
		{
			lock (trava)
			{
				File.AppendAllText(ARQUIVO, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + linha + Environment.NewLine);
			}
		}
	}
}
