/*
 * Read-only WinForms panel that shows the coverage inclusions for a selected reservation's product
 * prefix, plus an optional explanation text above the list. Callers drive it through ShowSelection
 * and ClearSelection. ShowSelection gets the choices from the configuration service, filters and
 * de-duplicates them, and builds a signature string so that rows are rebuilt only when the visible
 * content changes. ResizeRows and ResizeDetails keep label and column widths in step with the
 * viewport sizes, each guarded by a flag against re-entry. The file also holds
 * ReservationFloorComparison, a plain property bag with no behavior.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Drawing;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.NetworkInformation;

namespace ReservasLocal {
	public sealed class ReservationCoverageSummary : UserControl {
		private readonly ClientConfigurationService service;
		private readonly SmallScreenViewport cardViewport;
		private readonly Label productLabel = new Label();
		private readonly Label prefixLabel = new Label();
		private readonly Label instructionLabel = new Label();
		private readonly Label coverageDetails = new Label();
		private readonly Label emptyLabel = new Label();
		private readonly Panel optionsViewport = new Panel();
		private readonly Panel detailsViewport = new Panel();
		private readonly TableLayoutPanel contentLayout = new TableLayoutPanel();
		private readonly TableLayoutPanel rows = new TableLayoutPanel();
		/// <summary>
		/// Both maps are keyed case-insensitively by trimmed choice code and are rebuilt on each
		/// RenderChoices; ResizeRows walks their values to resize the current row controls.
		/// </summary>
		private readonly Dictionary<string, CheckBox> checks = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, Label> states = new Dictionary<string, Label>(StringComparer.OrdinalIgnoreCase);
		private readonly ToolTip tips = new ToolTip();
		/// <summary>
		/// Fingerprint of the last rendered content. It starts null, so the first ClearSelection
		/// always renders. It holds "&lt;sin-reserva&gt;" while nothing is selected; a real
		/// signature always contains U+001F, so the two cannot collide.
		/// </summary>
		private string currentSignature;
		private string currentReservationId;
		/// <summary>
		/// Kept apart from the reservation id so that a new key clears the explanation text even
		/// when the reservation and choices are unchanged.
		/// </summary>
		private string currentSelectionKey;
		/// <summary>
		/// Re-entry flags: changing widths inside the resize methods can raise SizeChanged, which
		/// calls the same method again.
		/// </summary>
		private bool resizingRows;
		private bool resizingDetails;
		public ReservationCoverageSummary(ClientConfigurationService configuration) {
			if (configuration == null) throw new ArgumentNullException("configuration");
			service = configuration;
			Dock = DockStyle.Fill;
			BackColor = Color.White;
			Padding = new Padding(12);
			AccessibleRole = AccessibleRole.Grouping;
			AccessibleName = "Inclusiones de la reserva";
			contentLayout.Dock = DockStyle.Fill;
			contentLayout.ColumnCount = 1;
			contentLayout.RowCount = 4;
			contentLayout.Margin = Padding.Empty;
			contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			contentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			contentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			// The details row starts at 0% so the hidden explanation takes no space;
			// ShowCoverageDetails switches the split to 38/62 and ClearCoverageDetails restores
			// 0/100.
			contentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 0));
			contentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			productLabel.Dock = DockStyle.Fill;
			productLabel.AutoSize = true;
			productLabel.ForeColor = Color.FromArgb(24, 39, 61);
			productLabel.Margin = new Padding(0, 0, 0, 3);
			productLabel.AccessibleName = "Reserva y código de producto";
			prefixLabel.Dock = DockStyle.Fill;
			prefixLabel.AutoSize = true;
			prefixLabel.ForeColor = Color.FromArgb(85, 97, 112);
			prefixLabel.Margin = new Padding(0, 0, 0, 8);
			prefixLabel.AccessibleName = "Prefijo del producto";
			TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
			header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			header.Controls.Add(productLabel, 0, 0);
			header.Controls.Add(prefixLabel, 0, 1);
			instructionLabel.Text = "Sólo consulta. Editá las inclusiones en Productos y coberturas.";
			instructionLabel.AutoSize = true;
			instructionLabel.Dock = DockStyle.Fill;
			instructionLabel.ForeColor = Color.FromArgb(73, 83, 96);
			instructionLabel.Margin = new Padding(0, 0, 0, 8);
			instructionLabel.AccessibleName = "Cómo editar inclusiones";
			optionsViewport.Dock = DockStyle.Fill;
			optionsViewport.AutoScroll = true;
			optionsViewport.BackColor = Color.White;
			optionsViewport.BorderStyle = BorderStyle.FixedSingle;
			optionsViewport.Padding = new Padding(6);
			optionsViewport.AccessibleName = "Lista de inclusiones de consulta";
			detailsViewport.Dock = DockStyle.Fill;
			detailsViewport.AutoScroll = true;
			detailsViewport.BackColor = Color.FromArgb(246, 248, 251);
			detailsViewport.BorderStyle = BorderStyle.FixedSingle;
			detailsViewport.Padding = new Padding(8);
			detailsViewport.AccessibleName = "Explicación de inclusión";
			detailsViewport.Visible = false;
			coverageDetails.AutoSize = true;
			// Only a starting width; ResizeDetails replaces it with the details viewport's inner
			// width.
			coverageDetails.MaximumSize = new Size(500, 0);
			coverageDetails.Margin = Padding.Empty;
			coverageDetails.ForeColor = Color.FromArgb(24, 39, 61);
			coverageDetails.AccessibleName = "Descripción de la inclusión";
			detailsViewport.Controls.Add(coverageDetails);
			rows.Dock = DockStyle.Top;
			rows.AutoSize = true;
			rows.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			rows.ColumnCount = 2;
			rows.RowCount = 0;
			rows.Margin = Padding.Empty;
			rows.Padding = Padding.Empty;
			rows.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
			// These starting widths are overwritten by ResizeRows on every resize.
			rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
			rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			optionsViewport.Controls.Add(rows);
			emptyLabel.Text = "Seleccione una reserva para ver sus inclusiones.";
			emptyLabel.AutoSize = true;
			emptyLabel.Margin = new Padding(4, 6, 4, 4);
			emptyLabel.ForeColor = Color.FromArgb(85, 97, 112);
			contentLayout.Controls.Add(header, 0, 0);
			contentLayout.Controls.Add(instructionLabel, 0, 1);
			contentLayout.Controls.Add(detailsViewport, 0, 2);
			contentLayout.Controls.Add(optionsViewport, 0, 3);
			// 220x350 is the initial minimum content size; RefreshMinimumLayout raises the height
			// for larger fonts.
			cardViewport = new SmallScreenViewport(contentLayout, new Size(220, 350));
			Controls.Add(cardViewport);
			RefreshMinimumLayout();
			optionsViewport.SizeChanged += delegate { ResizeRows(); };
			detailsViewport.SizeChanged += delegate { ResizeDetails(); };
			ResizeRows();
			// Leaves the panel in the no-reservation state, with the empty label as the only row.
			ClearSelection();
		}
		protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); RefreshMinimumLayout(); }
		private void RefreshMinimumLayout() {
			// The cardViewport null check makes a font change before construction finishes do
			// nothing. The height is max(350, height of "Ag" × 18): a 15 px line gives 270, so 350
			// is used; a 22 px line gives 396.
			if (cardViewport != null) cardViewport.SetMinimumContentSize(new Size(220, Math.Max(350, TextRenderer.MeasureText("Ag", Font).Height * 18)));
		}
		public string CurrentPrefix { get; private set; }
		public string CurrentReservationId { get { return currentReservationId; } }
		public string CoverageDetailsText { get { return coverageDetails.Text; } }
		public void ShowSelection(string reservationId, string productCode, string prefix) {
			ShowSelection(reservationId, productCode, prefix, reservationId);
		}

		/// <summary>
		/// A null selectionKey falls back to the reservation id, and a null id becomes "".
		/// </summary>
		public void ShowSelection(string reservationId, string productCode, string prefix, string selectionKey) {
			// A blank prefix means no selection, so the whole panel resets.
			if (string.IsNullOrWhiteSpace(prefix)) { ClearSelection(); return; }
			string normalizedReservation = reservationId ?? "";
			string normalizedSelectionKey = selectionKey ?? normalizedReservation;
			if (!string.Equals(currentSelectionKey, normalizedSelectionKey, StringComparison.Ordinal)) ClearCoverageDetails();
			currentReservationId = normalizedReservation;
			currentSelectionKey = normalizedSelectionKey;
			CurrentPrefix = prefix.Trim();
			// The product code falls back to the trimmed prefix when it is blank.
			string visibleProductCode = string.IsNullOrWhiteSpace(productCode) ? CurrentPrefix : productCode.Trim();
			// With id "R1" and product "ABC" this reads "RESERVA R1  ·  PRODUCTO  ABC"; with an
			// empty id it reads "RESERVA PRODUCTO  ABC".
			productLabel.Text = "RESERVA " + (string.IsNullOrWhiteSpace(normalizedReservation) ? "" : normalizedReservation + "  ·  ") + "PRODUCTO  " + visibleProductCode;
			prefixLabel.Text = "Prefijo: " + CurrentPrefix;
			// A null result is treated as an empty list. Null choices, blank codes and hidden
			// choices are dropped. Codes are grouped case-insensitively after trimming, and the
			// first choice of each group, in service order, is kept.
			List<ClientCoverageChoice> choices = (service.GetCoverageChoices(CurrentPrefix, false) ?? new List<ClientCoverageChoice>())
				.Where(choice => choice != null && !string.IsNullOrWhiteSpace(choice.Code) && !choice.Hidden)
				.GroupBy(choice => choice.Code.Trim(), StringComparer.OrdinalIgnoreCase)
				.Select(group => group.First())
				.ToList();
			// Fields are joined with U+001F and choices with U+001E. Booleans print as True/False.
			// Hidden is always False here because hidden choices were filtered out. Example:
			// product "ABC", prefix "AB" and one included choice "cdw" give
			// "ABC␟AB␟cdw␟True␟False␟False␟".
			string signature = visibleProductCode + "\u001F" + CurrentPrefix + "\u001F" + string.Join("\u001E", choices.Select(choice => choice.Code.Trim() + "\u001F" + choice.Included + "\u001F" + choice.Hidden + "\u001F" + choice.Customized + "\u001F" + (choice.StateText ?? "")));
			// When the signature is unchanged the rows and the explanation stay as they are; only
			// the header labels above were refreshed.
			if (string.Equals(currentSignature, signature, StringComparison.Ordinal)) return;
			ClearCoverageDetails();
			currentSignature = signature;
			RenderChoices(choices);
		}
		public void ClearSelection() {
			CurrentPrefix = null;
			currentReservationId = null;
			currentSelectionKey = null;
			productLabel.Text = "INCLUSIONES DE LA RESERVA";
			prefixLabel.Text = "";
			ClearCoverageDetails();
			// Repeated calls while already empty skip the rebuild.
			if (string.Equals(currentSignature, "<sin-reserva>", StringComparison.Ordinal)) return;
			currentSignature = "<sin-reserva>";
			RenderChoices(new List<ClientCoverageChoice>());
		}
		public void ShowCoverageDetails(string text) {
			// Ignored when nothing is selected or the text is blank, so details never appear over
			// the empty state.
			if (string.IsNullOrWhiteSpace(CurrentPrefix) || string.IsNullOrWhiteSpace(text)) return;
			coverageDetails.Text = text.Trim();
			detailsViewport.Visible = true;
			contentLayout.RowStyles[2].SizeType = SizeType.Percent;
			contentLayout.RowStyles[2].Height = 38;
			contentLayout.RowStyles[3].SizeType = SizeType.Percent;
			contentLayout.RowStyles[3].Height = 62;
			// Layout is forced first so the details viewport has its new size before ResizeDetails
			// reads its width.
			contentLayout.PerformLayout();
			ResizeDetails();
		}
		public void ClearCoverageDetails() {
			coverageDetails.Text = "";
			detailsViewport.Visible = false;
			contentLayout.RowStyles[2].SizeType = SizeType.Percent;
			contentLayout.RowStyles[2].Height = 0;
			contentLayout.RowStyles[3].SizeType = SizeType.Percent;
			contentLayout.RowStyles[3].Height = 100;
			contentLayout.PerformLayout();
		}
		/// <summary>
		/// Rebuilds all rows inside SuspendLayout/ResumeLayout. The shared emptyLabel is reused
		/// rather than disposed and spans both columns when there are no choices.
		/// </summary>
		private void RenderChoices(IList<ClientCoverageChoice> choices) {
			rows.SuspendLayout();
			try {
				// Old row controls are disposed and their tooltips cleared before the table and
				// both lookup maps are emptied.
				DisposeOptionControls();
				rows.Controls.Clear(); rows.RowStyles.Clear(); rows.RowCount = 0;
				checks.Clear(); states.Clear();
				if (choices == null || choices.Count == 0) {
					rows.RowCount = 1; rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
					rows.Controls.Add(emptyLabel, 0, 0); rows.SetColumnSpan(emptyLabel, 2);
				} else {
					foreach (ClientCoverageChoice choice in choices) {
						// The post-increment yields the zero-based index of the row being added
						// and grows RowCount by one.
						int row = rows.RowCount++;
						rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
						string visibleState = DisplayState(choice);
						// AutoCheck false keeps clicks from toggling the box, and TabStop false
						// keeps it out of tab order; Checked only mirrors choice.Included.
						CheckBox check = new CheckBox {
							Text = choice.Code.Trim(), Checked = choice.Included, AutoCheck = false, TabStop = false, Enabled = true,
							AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill,
							TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(2, 3, 5, 3),
							AccessibleName = "Inclusión " + choice.Code.Trim(), AccessibleDescription = visibleState + ". Sólo consulta."
						};
						// Row height is the text line height plus 10, with a floor of 27: a 15 px
						// line gives 25, so 27 is used.
						check.Height = Math.Max(TextRenderer.MeasureText("Ag", check.Font).Height + 10, 27);
						Label state = new Label {
							Text = visibleState, AutoSize = true, MaximumSize = new Size(220, 0), Margin = new Padding(3, 5, 3, 5),
							ForeColor = choice.Customized ? Color.FromArgb(0, 103, 111) : Color.FromArgb(85, 97, 112),
							AccessibleName = "Estado de inclusión " + choice.Code.Trim()
						};
						tips.SetToolTip(check, choice.Code.Trim() + " — " + visibleState + ". Sólo consulta.");
						tips.SetToolTip(state, visibleState);
						rows.Controls.Add(check, 0, row); rows.Controls.Add(state, 1, row);
						// Codes are already de-duplicated, so each key is written once per render.
						checks[choice.Code.Trim()] = check; states[choice.Code.Trim()] = state;
						// These handlers belong to controls that the next render disposes.
						check.FontChanged += delegate { ResizeRows(); };
						state.FontChanged += delegate { ResizeRows(); };
					}
				}
			} finally { rows.ResumeLayout(true); }
			// Runs after ResumeLayout so the new state labels get their wrap widths.
			ResizeRows();
		}
		private void ResizeRows() {
			if (resizingRows || optionsViewport == null || rows == null) return;
			resizingRows = true;
			try {
				// Header labels wrap at the control width minus its 12 px padding on each side,
				// never below 120.
				int available = Math.Max(120, ClientSize.Width - Padding.Horizontal);
				if (productLabel.MaximumSize.Width != available) productLabel.MaximumSize = new Size(available, 0);
				if (instructionLabel.MaximumSize.Width != available) instructionLabel.MaximumSize = new Size(available, 0);
				// Subtracts 12 px of padding and 2 px of border. Example: 400 wide gives viewWidth
				// 386, nameWidth round(146.68) = 147 and stateWidth 239. At the 120 minimum both
				// columns are floored to 90.
				int viewWidth = Math.Max(120, optionsViewport.ClientSize.Width - optionsViewport.Padding.Horizontal - 2);
				int nameWidth = Math.Max(90, (int)Math.Round(viewWidth * 0.38));
				int stateWidth = Math.Max(90, viewWidth - nameWidth);
				if (rows.Width != viewWidth) rows.Width = viewWidth;
				// Widths are assigned only when they differ by more than 0.1, which avoids extra
				// layout passes.
				if (rows.ColumnStyles.Count > 0 && Math.Abs(rows.ColumnStyles[0].Width - nameWidth) > 0.1f) rows.ColumnStyles[0].Width = nameWidth;
				if (rows.ColumnStyles.Count > 1 && Math.Abs(rows.ColumnStyles[1].Width - stateWidth) > 0.1f) rows.ColumnStyles[1].Width = stateWidth;
				foreach (Label state in states.Values) {
					// State text wraps inside its column minus its own 6 px horizontal margin.
					Size maximumSize = new Size(stateWidth - state.Margin.Horizontal, 0);
					if (state.MaximumSize != maximumSize) state.MaximumSize = maximumSize;
				}
				foreach (CheckBox check in checks.Values) {
					// Recomputed here because the checkbox FontChanged handlers call this method.
					int desiredHeight = Math.Max(TextRenderer.MeasureText("Ag", check.Font).Height + 10, 27);
					if (check.Height != desiredHeight) check.Height = desiredHeight;
				}
			}
			finally { resizingRows = false; }
		}
		/// <summary>
		/// Order matters: Included wins over Customized, so a choice that is both shows "Incluida".
		/// StateText is matched exactly and case-sensitively; anything else falls through to "Por
		/// confirmar".
		/// </summary>
		private static string DisplayState(ClientCoverageChoice choice) {
			if (choice.Included) return "Incluida";
			if (choice.Customized) return "No seleccionada";
			if (string.Equals(choice.StateText, "Excluida expresamente", StringComparison.Ordinal)) return "Excluida";
			if (string.Equals(choice.StateText, "En conflicto", StringComparison.Ordinal)) return "En conflicto";
			return "Por confirmar";
		}
		private void ResizeDetails() {
			if (resizingDetails) return;
			resizingDetails = true;
			try {
				// Inner width is the client width minus 16 px of padding and 2 px of border, never
				// below 100.
				int available = Math.Max(100, detailsViewport.ClientSize.Width - detailsViewport.Padding.Horizontal - 2);
				if (coverageDetails.MaximumSize.Width != available) coverageDetails.MaximumSize = new Size(available, 0);
				detailsViewport.PerformLayout();
			}
			finally { resizingDetails = false; }
		}
		private void DisposeOptionControls() {
			// ToList takes a snapshot because disposing a control removes it from rows.Controls
			// during the loop; emptyLabel is skipped so it can be reused.
			foreach (Control control in rows.Controls.Cast<Control>().Where(value => !object.ReferenceEquals(value, emptyLabel)).ToList()) {
				tips.SetToolTip(control, null);
				control.Dispose();
			}
		}
		protected override void Dispose(bool disposing) {
			// Disposes the current row controls and the tooltip component before the base class
			// disposes the rest.
			if (disposing) { if (rows != null) DisposeOptionControls(); if (tips != null) tips.Dispose(); }
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// Property bag with no behavior; nothing in this file reads or writes it.
	/// </summary>
	public sealed class ReservationFloorComparison {
		public int? Direction { get; set; }
		public string Tooltip { get; set; }
		public string Reason { get; set; }
		public decimal? DailyRate { get; set; }
		public decimal? DailyFloor { get; set; }
		public decimal? PeriodFloor { get; set; }
		public int Divisor { get; set; }
		public string Period { get; set; }
		public string Market { get; set; }
		public string VehicleClass { get; set; }
		public string Currency { get; set; }
		public string VersionName { get; set; }
		public long VersionId { get; set; }
		public DateTime? PickupDate { get; set; }
	}
}
