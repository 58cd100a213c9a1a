/// <summary>
/// Supplies TextBox.PlaceholderText, which net48 and Mono lack: a grey label docked inside the box
/// shows the hint while the box is empty and unfocused, so the box's Text never holds it.
/// </summary>
static class TextBoxPlaceholder {
    extension(TextBox box) {
        public string PlaceholderText {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set {
                var hint = box.Controls.OfType<Label>().FirstOrDefault();
                if (hint == null) {
                    hint = new Label { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, BackColor = box.BackColor, Cursor = Cursors.IBeam };
                    // A click on the hint lands on the label, so it hands the focus to the box.
                    hint.Click += (_, _) => box.Focus();
                    void Update() => hint.Visible = box.Text == "" && !box.Focused;
                    box.TextChanged += (_, _) => Update(); box.GotFocus += (_, _) => Update(); box.LostFocus += (_, _) => Update();
                    box.Controls.Add(hint); Update();
                }
                hint.Text = value;
            }
        }
    }
}
