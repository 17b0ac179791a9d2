using System;
using System.Windows.Forms;
using Lib;

namespace Example
{
    static class Program
    {
        // Example.exe app.log "first" "second": logs each message into a window's grid, the console
        // and app.log.
        [STAThread]
        static void Main(String[] aArgs)
        {
            DataGridView dgv = new DataGridView();
            dgv.Dock = DockStyle.Fill;
            dgv.AllowUserToAddRows = false;
            dgv.Columns.Add("Log", "Log");
            dgv.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Form form = new Form();
            form.Controls.Add(dgv);

            // The file is shared by every Logger, so the grid Logger writes into it too.
            new Logger(aArgs[0], Logger.DEBG, true);
            Logger logger = new Logger(dgv, Logger.DEBG, 10);

            for (int i = 1; i < aArgs.Length; i++)
            {
                logger.Log(Logger.INFO, aArgs[i]);
            }
            logger.Log(Logger.WARN, "Example", aArgs[1]);
            logger.Log("Main", Logger.EROR, aArgs[1]);
            try
            {
                throw new InvalidOperationException("Example failure");
            }
            catch (Exception ex)
            {
                logger.Log("Example", ex);
            }

            Application.Run(form);
            logger.Close();
        }
    }
}
