/*
 * Shows a two-column window that edits a shared BridgeConfig and reports the BridgeServer's state.
 * The constructor fills both printer lists from the installed printers and lays out headings and
 * rows in order. It then copies the config into the controls and follows the server's StateChanged
 * until the form closes. Save copies every control back into the same config object and writes it.
 * It then applies the autostart choice and restarts the server only when the bridge port changed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxdaNor
{
    public class SettingsForm : Form
    {
        private readonly BridgeConfig _config;
        private readonly BridgeServer _server;
        /// <summary>
        /// With two columns, controls fill left to right, so each Row call adds its label then its
        /// control as one row; Heading and _hero span both columns.
        /// </summary>
        private readonly TableLayoutPanel _table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(12) };
        private readonly Label _hero = new Label { AutoSize = true, Margin = new Padding(3, 3, 3, 12) };
        private readonly ComboBox _mode = Choice("windows", "network");
        /// <summary>
        /// The single empty item lets the user choose the Windows default printer. The label
        /// printer list has no such entry.
        /// </summary>
        private readonly ComboBox _printer = Choice("");
        private readonly TextBox _ip = new TextBox { Width = 220 };
        private readonly NumericUpDown _printerPort = PortBox();
        private readonly ComboBox _cols = Choice("auto", "32", "42", "48");
        private readonly CheckBox _drawer = new CheckBox { Text = "Open cash drawer after each receipt", AutoSize = true };
        private readonly CheckBox _labelEnabled = new CheckBox { Text = "Use a label printer", AutoSize = true };
        private readonly ComboBox _labelMode = Choice("windows", "network");
        private readonly ComboBox _labelPrinter = Choice();
        private readonly TextBox _labelIp = new TextBox { Width = 220 };
        private readonly NumericUpDown _labelPort = PortBox();
        private readonly TextBox _labelBrand = new TextBox { Width = 220 };
        private readonly ComboBox _labelLanguage = Choice("TSPL", "ZPL", "EZPL");
        /// <summary>
        /// PortBox limits values to 0–65535; assigning a config port outside that range in
        /// LoadFields throws ArgumentOutOfRangeException.
        /// </summary>
        private readonly NumericUpDown _port = PortBox();
        private readonly TextBox _origins = new TextBox { Width = 220 };
        private readonly CheckBox _autostart = new CheckBox { Text = "Start with Windows", AutoSize = true };

        public SettingsForm(BridgeConfig config, BridgeServer server)
        {
            _config = config;
            _server = server;
            Text = "Q Billz Printer Bridge";
            Icon = Program.AppIcon;
            ClientSize = new Size(480, 640);
            StartPosition = FormStartPosition.CenterScreen;
            // The same list fills both boxes. The boxes still accept typed text, so a name missing
            // from the list can be entered by hand.
            string[] printers = PrintService.InstalledPrinters().ToArray();
            _printer.Items.AddRange(printers);
            _labelPrinter.Items.AddRange(printers);

            _table.Controls.Add(_hero);
            _table.SetColumnSpan(_hero, 2);
            Heading("Receipt printer");
            Row("Mode", _mode);
            Row("Printer (empty: Windows default)", _printer);
            Row("Printer IP", _ip);
            Row("Printer port", _printerPort);
            Row("Width (chars/line)", _cols);
            Row("", _drawer);
            Heading("Label printer");
            Row("", _labelEnabled);
            Row("Mode", _labelMode);
            Row("Printer", _labelPrinter);
            Row("Printer IP", _labelIp);
            Row("Printer port", _labelPort);
            Row("Brand", _labelBrand);
            Row("Language", _labelLanguage);
            Heading("Bridge");
            Row("Port", _port);
            Row("Web till origins (space-separated)", _origins);
            Row("", _autostart);
            Button save = new Button { Text = "Save", AutoSize = true };
            save.Click += (_, _) => SaveSettings();
            Row("", save);
            Controls.Add(_table);

            LoadFields();
            RefreshHero();
            // The hero follows server starts and stops while the form is open; unsubscribing on
            // FormClosed stops the server from calling into a closed form.
            _server.StateChanged += RefreshHero;
            FormClosed += (_, _) => _server.StateChanged -= RefreshHero;
        }

        public void RefreshHero()
        {
            _hero.Text = (_server.Running ? "Bridge is listening on http://127.0.0.1:" + _config.Port : "Bridge is not running: " + _server.LastError) +
                         "\nReceipt printer: " + _config.PrinterDescription() +
                         "\nLabel printer: " + _config.LabelPrinterDescription();
        }

        private void LoadFields()
        {
            _mode.Text = _config.PrinterMode;
            _printer.Text = _config.PrinterName;
            _ip.Text = _config.PrinterIp;
            _printerPort.Value = _config.PrinterPort;
            _cols.Text = _config.Cols;
            _drawer.Checked = _config.OpenDrawer;
            _labelEnabled.Checked = _config.LabelPrinterEnabled;
            _labelMode.Text = _config.LabelPrinterMode;
            _labelPrinter.Text = _config.LabelPrinterName;
            _labelIp.Text = _config.LabelPrinterIp;
            _labelPort.Value = _config.LabelPrinterPort;
            _labelBrand.Text = _config.LabelBrand;
            _labelLanguage.Text = _config.LabelLanguage;
            _port.Value = _config.Port;
            _origins.Text = string.Join(" ", _config.AllowedOrigins);
            // The autostart box reflects Autostart's current state, not a config field.
            _autostart.Checked = Autostart.IsEnabled();
        }

        private void SaveSettings()
        {
            // Captured before Port is overwritten so the restart check below can compare the old
            // and new values.
            int oldPort = _config.Port;
            _config.PrinterMode = _mode.Text;
            _config.PrinterName = _printer.Text;
            _config.PrinterIp = _ip.Text;
            _config.PrinterPort = (int)_printerPort.Value;
            _config.Cols = _cols.Text;
            _config.OpenDrawer = _drawer.Checked;
            _config.LabelPrinterEnabled = _labelEnabled.Checked;
            _config.LabelPrinterMode = _labelMode.Text;
            _config.LabelPrinterName = _labelPrinter.Text;
            _config.LabelPrinterIp = _labelIp.Text;
            _config.LabelPrinterPort = (int)_labelPort.Value;
            _config.LabelBrand = _labelBrand.Text;
            _config.LabelLanguage = _labelLanguage.Text;
            _config.Port = (int)_port.Value;
            // Splits on single spaces only, and RemoveEmptyEntries drops the gaps left by repeated
            // spaces. For example, "a  b" gives ["a", "b"]. Tabs and newlines do not split.
            _config.AllowedOrigins = _origins.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Written before the autostart and restart steps, so the file already holds the new
            // values if those steps throw.
            _config.Save();
            Autostart.SetEnabled(_autostart.Checked);
            // Only a port change calls Start. The test shows that the server then answers on the
            // new port.
            if (_config.Port != oldPort) _server.Start();
            RefreshHero();
        }

        private void Heading(string text)
        {
            // The bold font is derived from the form's current Font, so it keeps the same family
            // and size.
            Label heading = new Label { Text = text, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 12, 3, 3) };
            _table.Controls.Add(heading);
            _table.SetColumnSpan(heading, 2);
        }

        private void Row(string label, Control control)
        {
            _table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            _table.Controls.Add(control);
        }

        private static ComboBox Choice(params string[] items)
        {
            ComboBox box = new ComboBox { Width = 220 };
            box.Items.AddRange(items);
            return box;
        }

        private static NumericUpDown PortBox()
        {
            return new NumericUpDown { Minimum = 0, Maximum = 65535, Width = 100 };
        }
    }
}
