/*
 * Sizes and positions the controls of the main window's header card and its step cards (source,
 * target and run), each of which is either collapsed to a header or expanded to show its inputs.
 * The Measure methods add up the same paddings, gaps and wrapped-row heights that the matching
 * Layout methods later use to place controls, so a card given its measured height fits what its
 * layout puts in it. MeasureWrappedControls and MeasureHeaderTagLayout return rectangles relative
 * to a zero origin, and Offset shifts them into card coordinates. Besides bounds, the Layout
 * methods set visibility and cursors from the expanded flag, the checked mode buttons and the
 * source path text, so their result reflects that state only as it was when they ran.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RawCopy.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns the target card height for a given width by summing the rows LayoutTargetCard
    /// places: the header, then the mode row, an optional Px(30) field and the selection state. It
    /// also sets targetTitleLabel.MaximumSize, so the title wraps at this width when it is laid
    /// out.
    /// </summary>
    private int MeasureTargetCardHeight(int cardWidth, bool expanded)
    {
        var padding = Px(12);
        var stepSize = Px(22);
        var titleLeft = padding + stepSize + Px(10);
        // The title starts to the right of the Px(22) step badge and a Px(10) gap, and is never
        // narrower than Px(200), so on a very narrow card it runs past the right padding instead
        // of wrapping further.
        var titleWidth = Math.Max(Px(200), cardWidth - titleLeft - padding);
        targetTitleLabel.MaximumSize = new Size(titleWidth, 0);
        // A height of 0 in the constraint leaves the height unbounded, so the preferred height
        // grows with each wrapped line of the title.
        var titleHeight = targetTitleLabel.GetPreferredSize(targetTitleLabel.MaximumSize).Height;
        var cardHeaderHeight = Math.Max(stepSize, titleHeight);
        var selectionHeight = GetSelectedStateHeight(cardWidth);

        // Collapsed: header, a Px(6) gap, then the selection state label, with padding above and
        // below, as in the collapsed branch of LayoutTargetCard.
        if (!expanded)
        {
            return padding + cardHeaderHeight + Px(6) + selectionHeight + padding;
        }

        var fieldTop = padding + cardHeaderHeight + Px(6) + targetDriveMode.Height + Px(6);
        // In read-only mode LayoutTargetCard shows no drive list or path box and puts the
        // selection label right at fieldTop, so the field row is left out here.
        if (targetReadOnlyMode.Checked)
        {
            return fieldTop + selectionHeight + padding;
        }

        // Drive and image modes add the Px(30) field row and a Px(6) gap before the selection
        // label.
        return fieldTop + Px(30) + Px(6) + selectionHeight + padding;
    }

    /// <summary>
    /// Collapsed, the run card is only its title row within padding. Expanded, it stacks the status
    /// line, the wrapped hash options, the summary, a log panel and the wrapped action buttons. The
    /// title row is at least Px(22), the step badge height.
    /// </summary>
    private int MeasureRunCardHeight(int cardWidth, bool expanded)
    {
        var padding = Px(12);
        var cardHeaderTop = padding;
        var titleLeft = padding + Px(22) + Px(10);
        var titleWidth = Math.Max(Px(260), cardWidth - titleLeft - padding);
        runTitleLabel.MaximumSize = new Size(titleWidth, 0);
        var titleHeight = Math.Max(Px(22), runTitleLabel.GetPreferredSize(runTitleLabel.MaximumSize).Height);

        if (!expanded)
        {
            return cardHeaderTop + titleHeight + padding;
        }

        // Hash options and action buttons are measured with the same gaps LayoutRunCard uses, so
        // the row counts agree. The Px(16) status label sits Px(2) below the title row.
        var hashLayout = MeasureWrappedControls(cardWidth - padding * 2, Px(10), Px(6), GetRunHashControls());
        var top = cardHeaderTop + titleHeight + Px(2) + Px(16) + Px(6) + hashLayout.TotalHeight + Px(6);
        var summaryHeight = MeasureRunSummaryHeight(cardWidth, padding);
        // LayoutRunCard lets the log panel take whatever height is left between the summary and
        // the action buttons. The measured height reserves this fixed Px(120) for it.
        var logHeight = Px(120);
        // Matches the Px(16) band below the buttons' Px(8) gap, where LayoutRunCard puts the
        // progress bar.
        var bottomGap = Px(16);
        var actionLayout = MeasureWrappedControls(cardWidth - padding * 2, Px(6), Px(6), GetRunActionButtons());
        return top + summaryHeight + Px(6) + logHeight + Px(6) + actionLayout.TotalHeight + Px(8) + bottomGap + padding;
    }

    /// <summary>
    /// The summary text wraps within the panel width less Px(20) of inner margin, matching
    /// selectionSummaryLabel's Px(10) left and right inset. It is at least Px(44) tall. The Px(16)
    /// extra leaves room for the label's vertical inset.
    /// </summary>
    private int MeasureRunSummaryHeight(int cardWidth, int pad)
    {
        var textWidth = Math.Max(Px(220), cardWidth - pad * 2 - Px(20));
        // The int.MaxValue height bound lets the wrapped text take as many lines as it needs
        // before the Px(44) minimum is applied.
        var size = TextRenderer.MeasureText(selectionSummaryLabel.Text, selectionSummaryLabel.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
        return Math.Max(Px(44), size.Height + Px(16));
    }

    /// <summary>
    /// Places the tag caption, tag text box and the save, notes and info buttons in rectangles
    /// relative to the row's top-left corner. A single row is used when it fits, and otherwise
    /// notes and info move to a second row.
    /// </summary>
    private HeaderTagLayout MeasureHeaderTagLayout(int cardWidth)
    {
        var left = Px(12);
        var gap = Px(8);
        var buttonGap = Px(6);
        var availableWidth = Math.Max(Px(220), cardWidth - left * 2);
        var captionWidth = jobTagCaptionLabel.Width;
        var buttonsWidth = jobTagSaveButton.Width + buttonGap + jobNotesButton.Width + buttonGap + jobContextInfoButton.Width;
        // The text box takes the width the caption and buttons leave, but never less than Px(180).
        // Without the clamp the row adds up to exactly availableWidth, so the check below fails
        // only when the clamp has widened the box. Example: available 476, caption 60, gap 8,
        // buttonGap 6, buttons 202 give a box of 200 and a row of 476, which fits. With 426
        // available the box is clamped to 180, the row needs 456 and the layout switches to two
        // rows.
        var textBoxWidth = Math.Max(Px(180), availableWidth - captionWidth - gap - buttonGap - buttonsWidth);
        if (captionWidth + gap + textBoxWidth + buttonGap + buttonsWidth <= availableWidth)
        {
            var textBoxX = captionWidth + gap;
            var saveX = textBoxX + textBoxWidth + buttonGap;
            var notesX = saveX + jobTagSaveButton.Width + buttonGap;
            var infoX = notesX + jobNotesButton.Width + buttonGap;
            var rowHeight = Math.Max(jobTagTextBox.Height, jobNotesButton.Height);
            // The caption sits Px(6) lower than the other controls, and the row height counts only
            // the text box and the notes button.
            return new HeaderTagLayout(
                rowHeight,
                new Rectangle(0, Px(6), captionWidth, jobTagCaptionLabel.Height),
                new Rectangle(textBoxX, 0, textBoxWidth, jobTagTextBox.Height),
                new Rectangle(saveX, 0, jobTagSaveButton.Width, jobTagSaveButton.Height),
                new Rectangle(notesX, 0, jobNotesButton.Width, jobNotesButton.Height),
                new Rectangle(infoX, 0, jobContextInfoButton.Width, jobContextInfoButton.Height));
        }

        // Two-row fallback: caption, text box (at least Px(160) wide) and save button form the
        // first row. Notes and info start at the left edge, buttonGap below the tallest first-row
        // control. Continuing the example with a save button of 80: 426 - 60 - 8 - 6 - 80 gives a
        // 272-wide box.
        var inputWidth = Math.Max(Px(160), availableWidth - captionWidth - gap - buttonGap - jobTagSaveButton.Width);
        var firstRowHeight = Math.Max(jobTagCaptionLabel.Height, Math.Max(jobTagTextBox.Height, jobTagSaveButton.Height));
        return new HeaderTagLayout(
            firstRowHeight + buttonGap + jobNotesButton.Height,
            new Rectangle(0, Px(6), captionWidth, jobTagCaptionLabel.Height),
            new Rectangle(captionWidth + gap, 0, inputWidth, jobTagTextBox.Height),
            new Rectangle(captionWidth + gap + inputWidth + buttonGap, 0, jobTagSaveButton.Width, jobTagSaveButton.Height),
            new Rectangle(0, firstRowHeight + buttonGap, jobNotesButton.Width, jobNotesButton.Height),
            new Rectangle(jobNotesButton.Width + buttonGap, firstRowHeight + buttonGap, jobContextInfoButton.Width, jobContextInfoButton.Height));
    }

    /// <summary>
    /// Flow layout that places controls left to right at their current Size and starts a new row
    /// when the next control would pass availableWidth. Rectangles are relative to (0,0).
    /// TotalHeight is the bottom of the last row with no trailing gap, and an empty list gives zero
    /// height.
    /// </summary>
    private WrappedLayout MeasureWrappedControls(int availableWidth, int horizontalGap, int verticalGap, IReadOnlyList<Control> controls)
    {
        if (controls.Count == 0)
        {
            return new WrappedLayout(Array.Empty<Rectangle>(), 0);
        }

        var bounds = new Rectangle[controls.Count];
        var x = 0;
        var y = 0;
        var rowHeight = 0;

        for (var index = 0; index < controls.Count; index++)
        {
            var size = controls[index].Size;
            // The x > 0 test means a control wider than availableWidth never leaves an empty row:
            // it starts a row alone and overflows. Example: width 300, horizontal gap 10, three
            // controls 100 wide. The third would start at 220 and end at 320, so it wraps to x 0,
            // one row height plus verticalGap lower.
            if (x > 0 && x + size.Width > availableWidth)
            {
                x = 0;
                // The next row begins below the tallest control of the row just finished.
                y += rowHeight + verticalGap;
                rowHeight = 0;
            }

            bounds[index] = new Rectangle(x, y, size.Width, size.Height);
            x = bounds[index].Right + horizontalGap;
            rowHeight = Math.Max(rowHeight, size.Height);
        }

        return new WrappedLayout(bounds, y + rowHeight);
    }

    /// <summary>
    /// Returns a copy moved by dx and dy. It is used to carry the relative rectangles from the
    /// measure methods into card coordinates.
    /// </summary>
    private static Rectangle Offset(Rectangle rectangle, int dx, int dy)
    {
        return new Rectangle(rectangle.X + dx, rectangle.Y + dy, rectangle.Width, rectangle.Height);
    }

    private void LayoutHeaderCard()
    {
        var padding = Px(12);
        titleLabel.Location = new Point(padding, padding);
        subtitleLabel.Visible = false;
        // The banner link is pinned to the right padding, and the bug report link sits Px(12) to
        // its left. It reads bannerLinkLabel.Left, so the banner must be placed first.
        bannerLinkLabel.Location = new Point(headerCard.ClientSize.Width - padding - bannerLinkLabel.Width, padding);
        bugReportLinkLabel.Location = new Point(bannerLinkLabel.Left - Px(12) - bugReportLinkLabel.Width, padding);
        // The tag row starts Px(10) below the title, and every relative rectangle is shifted by
        // the left padding and that top.
        var tagRowTop = titleLabel.Bottom + Px(10);
        var tagLayout = MeasureHeaderTagLayout(headerCard.ClientSize.Width);
        jobTagCaptionLabel.Bounds = Offset(tagLayout.CaptionBounds, padding, tagRowTop);
        jobTagTextBox.Bounds = Offset(tagLayout.TextBoxBounds, padding, tagRowTop);
        jobTagSaveButton.Bounds = Offset(tagLayout.SaveButtonBounds, padding, tagRowTop);
        jobNotesButton.Bounds = Offset(tagLayout.NotesButtonBounds, padding, tagRowTop);
        jobContextInfoButton.Bounds = Offset(tagLayout.InfoButtonBounds, padding, tagRowTop);
    }

    private void LayoutSourceCard(bool expanded)
    {
        // The source card's radio button decides showDrive and the field caption, and
        // refreshDrivesButton is its action button.
        LayoutEndpointCard(
            sourceCard,
            sourceStepLabel,
            sourceTitleLabel,
            sourceDescriptionLabel,
            refreshDrivesButton,
            sourceDriveMode,
            sourceImageMode,
            sourceFieldLabel,
            sourceDriveList,
            sourceImagePath,
            browseSourceButton,
            sourceDriveMode.Checked,
            sourceDriveMode.Checked ? "Physical drive" : "Source image",
            expanded);
    }

    /// <summary>
    /// The target card has a third, read-only mode that shows no input field. Its row positions
    /// here must keep the sums used in MeasureTargetCardHeight.
    /// </summary>
    private void LayoutTargetCard(bool expanded)
    {
        var padding = Px(12);
        var cardLeft = padding;
        var stepSize = Px(22);
        var titleLeft = cardLeft + stepSize + Px(10);

        targetStepLabel.Bounds = new Rectangle(cardLeft, padding + Px(1), stepSize, stepSize);
        targetTitleLabel.Location = new Point(titleLeft, padding);
        targetDescriptionLabel.Visible = false;

        // Collapsed: mode and field controls are hidden, the selection label goes under the
        // header, and the card, badge and title get the hand cursor.
        if (!expanded)
        {
            targetDriveMode.Visible = false;
            targetImageMode.Visible = false;
            targetReadOnlyMode.Visible = false;
            targetFieldLabel.Visible = false;
            targetDriveList.Visible = false;
            targetImagePath.Visible = false;
            browseTargetButton.Visible = false;
            targetSelectionStateLabel.Location = new Point(cardLeft, Math.Max(targetStepLabel.Bottom, targetTitleLabel.Bottom) + Px(6));
            targetSelectionStateLabel.Visible = true;
            targetCard.Cursor = Cursors.Hand;
            targetStepLabel.Cursor = Cursors.Hand;
            targetTitleLabel.Cursor = Cursors.Hand;
            return;
        }

        targetCard.Cursor = Cursors.Default;
        targetStepLabel.Cursor = Cursors.Default;
        targetTitleLabel.Cursor = Cursors.Default;

        // The mode radio buttons share one row, each Px(6) to the right of the previous, below the
        // taller of badge and title.
        var modeTop = Math.Max(targetStepLabel.Bottom, targetTitleLabel.Bottom) + Px(6);

        targetDriveMode.Location = new Point(cardLeft, modeTop);
        targetImageMode.Location = new Point(targetDriveMode.Right + Px(6), modeTop);
        targetReadOnlyMode.Location = new Point(targetImageMode.Right + Px(6), modeTop);

        targetDriveMode.Visible = true;
        targetImageMode.Visible = true;
        targetReadOnlyMode.Visible = true;
        targetFieldLabel.Visible = false;

        var fieldTop = targetDriveMode.Bottom + Px(6);
        var fieldHeight = Px(30);

        // Drive mode gives a full-width drive list. Image mode narrows the path box to leave room
        // for the browse button and a Px(4) gap. Otherwise no field is shown and the selection
        // label takes the field's top.
        if (targetDriveMode.Checked)
        {
            targetDriveList.Visible = true;
            targetImagePath.Visible = false;
            browseTargetButton.Visible = false;
            targetDriveList.Bounds = new Rectangle(cardLeft, fieldTop, targetCard.ClientSize.Width - padding * 2, fieldHeight);
            targetSelectionStateLabel.Location = new Point(cardLeft, targetDriveList.Bottom + Px(6));
        }
        else if (targetImageMode.Checked)
        {
            targetDriveList.Visible = false;
            targetImagePath.Visible = true;
            browseTargetButton.Visible = true;
            targetImagePath.Bounds = new Rectangle(cardLeft, fieldTop, targetCard.ClientSize.Width - padding * 2 - browseTargetButton.Width - Px(4), fieldHeight);
            browseTargetButton.Location = new Point(targetImagePath.Right + Px(4), fieldTop);
            targetSelectionStateLabel.Location = new Point(cardLeft, targetImagePath.Bottom + Px(6));
        }
        else
        {
            targetDriveList.Visible = false;
            targetImagePath.Visible = false;
            browseTargetButton.Visible = false;
            targetSelectionStateLabel.Location = new Point(cardLeft, fieldTop);
        }

        targetSelectionStateLabel.Visible = true;
    }

    /// <summary>
    /// Shared layout for an endpoint card. It detects the source card by reference: the selection
    /// label is chosen by whether fieldLabel is sourceFieldLabel, and viewSourceMetadataButton is
    /// handled only when browseButton is browseSourceButton.
    /// </summary>
    private void LayoutEndpointCard(CardPanel card, Label stepLabel, Label titleLabel, Label descriptionLabel, Button actionButton, RadioButton driveMode, RadioButton imageMode, Label fieldLabel, ComboBox driveList, TextBox imagePath, Button browseButton, bool showDrive, string fieldText, bool expanded)
    {
        var padding = Px(12);
        var cardLeft = padding;
        var stepSize = Px(22);
        var titleLeft = cardLeft + stepSize + Px(10);
        var selectionLabel = ReferenceEquals(fieldLabel, sourceFieldLabel) ? sourceSelectionStateLabel : targetSelectionStateLabel;

        stepLabel.Bounds = new Rectangle(cardLeft, padding + Px(1), stepSize, stepSize);

        // The optional action button is shown only when the card is expanded and is pinned to the
        // top-right corner.
        if (actionButton is not null)
        {
            actionButton.Visible = expanded;
            actionButton.Location = new Point(card.ClientSize.Width - padding - actionButton.Width, padding);
        }

        titleLabel.Location = new Point(titleLeft, padding);
        descriptionLabel.Visible = false;

        if (!expanded)
        {
            driveMode.Visible = false;
            imageMode.Visible = false;
            fieldLabel.Visible = false;
            driveList.Visible = false;
            imagePath.Visible = false;
            browseButton.Visible = false;
            if (ReferenceEquals(browseButton, browseSourceButton))
            {
                // Even when collapsed, the metadata button stays visible for a source in image
                // mode whose path IsImgcv2Path accepts. It is then placed Px(6) below the
                // selection label.
                viewSourceMetadataButton.Visible = !showDrive && IsImgcv2Path(sourceImagePath.Text);
            }

            selectionLabel.Location = new Point(cardLeft, Math.Max(stepLabel.Bottom, titleLabel.Bottom) + Px(6));
            if (ReferenceEquals(browseButton, browseSourceButton) && viewSourceMetadataButton.Visible)
            {
                viewSourceMetadataButton.Location = new Point(cardLeft, selectionLabel.Bottom + Px(6));
            }
            selectionLabel.Visible = true;
            card.Cursor = Cursors.Hand;
            stepLabel.Cursor = Cursors.Hand;
            titleLabel.Cursor = Cursors.Hand;
            return;
        }

        card.Cursor = Cursors.Default;
        stepLabel.Cursor = Cursors.Default;
        titleLabel.Cursor = Cursors.Default;

        var modeTop = Math.Max(stepLabel.Bottom, titleLabel.Bottom) + Px(6);
        driveMode.Location = new Point(cardLeft, modeTop);
        imageMode.Location = new Point(driveMode.Right + Px(6), modeTop);
        driveMode.Visible = true;
        imageMode.Visible = true;

        // The caption text is kept up to date although the label itself stays hidden.
        fieldLabel.Text = fieldText;
        fieldLabel.Visible = false;

        var fieldTop = driveMode.Bottom + Px(6);
        var fieldHeight = Px(30);

        // Drive mode: a full-width drive list, with browse and metadata buttons hidden.
        if (showDrive)
        {
            driveList.Visible = true;
            imagePath.Visible = false;
            browseButton.Visible = false;
            if (ReferenceEquals(browseButton, browseSourceButton))
            {
                viewSourceMetadataButton.Visible = false;
            }

            driveList.Bounds = new Rectangle(cardLeft, fieldTop, card.ClientSize.Width - padding * 2, fieldHeight);
            selectionLabel.Location = new Point(cardLeft, driveList.Bottom + Px(6));
            selectionLabel.Visible = true;
            return;
        }

        driveList.Visible = false;
        imagePath.Visible = true;
        browseButton.Visible = true;
        var showViewMetadata = ReferenceEquals(browseButton, browseSourceButton) && IsImgcv2Path(sourceImagePath.Text);
        if (ReferenceEquals(browseButton, browseSourceButton))
        {
            viewSourceMetadataButton.Visible = showViewMetadata;
        }

        // The right button group is browse plus, when shown, the metadata button and a Px(4) gap.
        // The path box shrinks by it. Example: client width 400, padding 12, browse 80, metadata
        // 90 give a group of 174 and a box of 198. Metadata then sits at 214, browse at 308, and
        // browse ends at 388, the right padding.
        var rightButtonGroupWidth = browseButton.Width + (showViewMetadata ? viewSourceMetadataButton.Width + Px(4) : 0);
        imagePath.Bounds = new Rectangle(cardLeft, fieldTop, card.ClientSize.Width - padding * 2 - rightButtonGroupWidth - Px(4), fieldHeight);
        if (showViewMetadata)
        {
            viewSourceMetadataButton.Location = new Point(imagePath.Right + Px(4), fieldTop);
            browseButton.Location = new Point(viewSourceMetadataButton.Right + Px(4), fieldTop);
        }
        else
        {
            browseButton.Location = new Point(imagePath.Right + Px(4), fieldTop);
        }
        selectionLabel.Location = new Point(cardLeft, imagePath.Bottom + Px(6));
        selectionLabel.Visible = true;
    }

    /// <summary>
    /// Collapsed, everything below the header is hidden. Expanded, content stacks down from the
    /// header, while the action buttons and progress bar are anchored to the bottom and the log
    /// panel fills the gap between.
    /// </summary>
    private void LayoutRunCard(bool expanded)
    {
        var padding = Px(12);
        var cardLeft = padding;
        var stepSize = Px(22);
        var titleLeft = cardLeft + stepSize + Px(10);

        runStepLabel.Bounds = new Rectangle(cardLeft, padding + Px(1), stepSize, stepSize);
        runTitleLabel.Location = new Point(titleLeft, padding);
        runDescriptionLabel.Visible = false;

        if (!expanded)
        {
            statusLabel.Visible = false;
            hashCaptionLabel.Visible = false;
            hashMd5CheckBox.Visible = false;
            hashSha1CheckBox.Visible = false;
            hashSha256CheckBox.Visible = false;
            hashSha512CheckBox.Visible = false;
            runSummaryPanel.Visible = false;
            runLogPanel.Visible = false;
            startButton.Visible = false;
            exitButton.Visible = false;
            openOutputFolderButton.Visible = false;
            saveReportButton.Visible = false;
            saveLogButton.Visible = false;
            pauseButton.Visible = false;
            stopButton.Visible = false;
            cancelButton.Visible = false;
            progressBar.Visible = false;
            runCard.Cursor = Cursors.Hand;
            runStepLabel.Cursor = Cursors.Hand;
            runTitleLabel.Cursor = Cursors.Hand;
            return;
        }

        runCard.Cursor = Cursors.Default;
        runStepLabel.Cursor = Cursors.Default;
        runTitleLabel.Cursor = Cursors.Default;

        var contentLeft = cardLeft;
        var contentWidth = runCard.ClientSize.Width - padding * 2;

        // The Px(16) status line sits Px(2) below the header, as MeasureRunCardHeight assumes.
        statusLabel.Bounds = new Rectangle(
            contentLeft,
            Math.Max(runStepLabel.Bottom, runTitleLabel.Bottom) + Px(2),
            runCard.ClientSize.Width - padding * 2,
            Px(16));
        statusLabel.Visible = true;

        var hashControls = GetRunHashControls();
        var hashLayout = MeasureWrappedControls(contentWidth, Px(10), Px(6), hashControls);
        var hashTop = statusLabel.Bottom + Px(6);
        for (var i = 0; i < hashControls.Count; i++)
        {
            hashControls[i].Bounds = Offset(hashLayout.Bounds[i], contentLeft, hashTop);
            hashControls[i].Visible = true;
        }

        var summaryTop = hashTop + hashLayout.TotalHeight + Px(6);
        var summaryHeight = MeasureRunSummaryHeight(runCard.ClientSize.Width, padding);
        runSummaryPanel.Bounds = new Rectangle(contentLeft, summaryTop, contentWidth, summaryHeight);
        runSummaryPanel.Visible = true;
        // The summary label is inset Px(10) horizontally and Px(8) vertically, the margins
        // MeasureRunSummaryHeight allows for.
        selectionSummaryLabel.Bounds = new Rectangle(Px(10), Px(8), runSummaryPanel.ClientSize.Width - Px(20), runSummaryPanel.ClientSize.Height - Px(16));

        var actionButtons = GetRunActionButtons();
        var actionLayout = MeasureWrappedControls(contentWidth, Px(6), Px(6), actionButtons);
        // The progress bar's current height is read here, before it is set to Px(16) below.
        var actionBottom = runCard.ClientSize.Height - padding - progressBar.Height;
        var actionTop = actionBottom - Px(8) - actionLayout.TotalHeight;
        var logTop = runSummaryPanel.Bottom + Px(6);
        var logBottom = actionTop - Px(6);
        // When the card is shorter than its content, the log height is clamped to 0 instead of
        // going negative.
        var logHeight = Math.Max(0, logBottom - logTop);
        runLogPanel.Bounds = new Rectangle(contentLeft, logTop, contentWidth, logHeight);
        runLogPanel.Visible = true;
        // The log box is inset by Px(1) on each side inside the log panel.
        sessionLogBox.Bounds = new Rectangle(Px(1), Px(1), Math.Max(0, runLogPanel.ClientSize.Width - Px(2)), Math.Max(0, runLogPanel.ClientSize.Height - Px(2)));

        // All eight action buttons are hidden first, so any button GetRunActionButtons does not
        // return stays hidden. Only the returned ones are shown at their wrapped positions.
        startButton.Visible = false;
        exitButton.Visible = false;
        openOutputFolderButton.Visible = false;
        saveReportButton.Visible = false;
        saveLogButton.Visible = false;
        pauseButton.Visible = false;
        stopButton.Visible = false;
        cancelButton.Visible = false;

        for (var i = 0; i < actionButtons.Count; i++)
        {
            actionButtons[i].Bounds = Offset(actionLayout.Bounds[i], contentLeft, actionTop);
            actionButtons[i].Visible = true;
        }

        // The progress bar fills a Px(16) band at actionBottom, spanning the content width.
        progressBar.Bounds = new Rectangle(contentLeft, actionBottom, runCard.ClientSize.Width - padding * 2, Px(16));
        progressBar.Visible = true;
    }
}
