/*
 * Computes where each card on a page goes, in pixels at the configured DPI, for plain grids and
 * two silhouette layouts. CalculateSlots derives card size, gap and the grid's top-left corner
 * from LayoutConfig. For each slot index it asks a layout-specific helper for the position, then
 * sets width, height, exclusion, back-page 180° flips and horizontal rotation. Back pages mirror
 * positions according to BackFlipMode. The ten-card silhouette mixes upright and 90°-rotated cards
 * and remaps back slots through a table.
 */
using System;
using System.Collections.Generic;
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.Core.Services;

/// <summary>
/// Calculates card positions, collision detection, and layout rules.
/// Positions are in PIXELS (mm * dpi / 25.4).
/// </summary>
public class LayoutEngine : ILayoutEngine
{
    // Silhouette layout measurements in millimetres.
    private const double SilhouetteInsetMM = 9.4076;
    private const double SilhouetteCellWidthMM = 65.3;
    private const double SilhouetteCellHeightMM = 90.3;

    public List<CardSlot> CalculateSlots(LayoutConfig config, bool isBackPage)
    {
        var (rows, cols, total) = config.GetGridDimensions();
        var slots = new List<CardSlot>(total);

        var pageW = config.EffectivePageWidthPx;
        var pageH = config.EffectivePageHeightPx;
        // Convert crop bleed (mm) to pixels and compute as card spacing
        var cropBleedPx = config.InputBleedMM > 0
            ? 2.0 * config.CropBleedMM / 25.4 * config.Dpi
            : 0;
        // Crop bleed widens the gap only when the input carries bleed, counting once per
        // neighbouring edge. At 300 DPI, with no card gap and 1 mm crop bleed, the gap is
        // 2/25.4×300 ≈ 23.6 px.
        var gapPx = config.CardGapMM / 25.4 * config.Dpi + cropBleedPx;

        double cardW, cardH;
        bool isSilhouette = config.Layout.IsSilhouette();

        // The forced 63×88 mm size applies to silhouette layouts with the overlay on, except
        // Silhouette10, which keeps the configured card size; at 300 DPI it is about 744.1 by
        // 1039.4 px.
        if (isSilhouette && config.UseSilhouette && config.Layout != LayoutStyle.Silhouette10)
        {
            // Force standard MTG card size (63×88mm) for silhouette overlay alignment.
            cardW = 63.0 / 25.4 * config.Dpi;
            cardH = 88.0 / 25.4 * config.Dpi;
        }
        else
        {
            cardW = config.EffectiveCardWidthPx;
            cardH = config.EffectiveCardHeightPx;
        }

        double gridW, gridH;
        if (config.Layout == LayoutStyle.Silhouette10)
        {
            // Silhouette10 has no gaps; its height stacks two upright rows of cardH and two
            // rotated rows of cardW.
            gridW = cols * cardW;
            gridH = 2 * cardH + 2 * cardW;
        }
        else
        {
            // Gaps sit only between cards, so n cards need n−1 gaps, and Max keeps a zero count
            // from going negative.
            gridW = cols * cardW + Math.Max(0, cols - 1) * gapPx;
            gridH = rows * cardH + Math.Max(0, rows - 1) * gapPx;
        }

        double startX, startY;
        if (isSilhouette && config.UseSilhouette)
        {
            // Silhouette: center within the page inside the measured inset.
            var insetPx = SilhouetteInsetMM / 25.4 * config.Dpi;
            // Centers the grid in the page minus the inset on each side; at 300 DPI the inset is
            // about 111.1 px.
            var availW = pageW - 2 * insetPx;
            var availH = pageH - 2 * insetPx;
            startX = insetPx + (availW - gridW) / 2.0;
            startY = insetPx + (availH - gridH) / 2.0;
        }
        else if (config.MarginMode == MarginMode.Auto)
        {
            // Auto margins center the grid on the effective page.
            startX = (pageW - gridW) / 2.0;
            startY = (pageH - gridH) / 2.0;
        }
        else
        {
            // Manual margins put the grid's top-left corner at the left and top margins.
            startX = config.MarginLeftMM / 25.4 * config.Dpi;
            startY = config.MarginTopMM / 25.4 * config.Dpi;
        }

        // Rotation angle for horizontal layout
        var rotation = config.IsHorizontalLayout
            ? 90.0
            : 0.0;

        for (int i = 0; i < total; i++)
        {
            CardSlot slot;
            switch (config.Layout)
            {
                case LayoutStyle.Silhouette7:
                    slot = CalculateSilhouette7Slot(i, isBackPage, cols, startX, startY, cardW, cardH, gapPx, config.BackFlipMode);
                    break;
                case LayoutStyle.Silhouette10:
                    slot = CalculateSilhouette10Slot(i, isBackPage, config, startX, startY, cardW, cardH);
                    break;
                default:
                    slot = CalculateGridSlot(i, isBackPage, rows, cols, startX, startY, cardW, cardH, gapPx, config.BackFlipMode);
                    break;
            }

            slot.SlotIndex = i;
            slot.Width = cardW;
            slot.Height = cardH;
            // Rotated Silhouette10 slots report their footprint, so width and height swap.
            if (config.Layout == LayoutStyle.Silhouette10 && slot.RotationDegrees != 0)
                (slot.Width, slot.Height) = (cardH, cardW);
            // ExcludedSlots holds 1-based numbers, so index 0 is excluded when it contains 1.
            slot.IsExcluded = config.ExcludedSlots.Contains(i + 1);

            // Vertical flips also turn each back card 180°, whatever helper computed its position.
            if (isBackPage && (config.BackFlipMode == BackFlipMode.FlipVertical || config.BackFlipMode == BackFlipMode.FlipBoth))
                slot.FlipCard180 = true;

            // Horizontal layouts rotate every slot its helper left unrotated; Silhouette10's
            // rotated slots keep their 90°.
            if (config.IsHorizontalLayout && slot.RotationDegrees == 0)
                slot.RotationDegrees = rotation;

            slots.Add(slot);
        }

        return slots;
    }

    private CardSlot CalculateGridSlot(int index, bool isBack, int rows, int cols, double startX, double startY, double cellW, double cellH, double gapPx, BackFlipMode flipMode)
    {
        // Row-major order: with 3 columns, index 4 is row 1, column 1.
        var row = index / cols;
        var col = index % cols;

        if (isBack)
        {
            // With 3 columns and FlipHorizontal, back index 0 moves to column 2.
            if (flipMode == BackFlipMode.FlipHorizontal || flipMode == BackFlipMode.FlipBoth)
                col = cols - 1 - col;
            if (flipMode == BackFlipMode.FlipVertical || flipMode == BackFlipMode.FlipBoth)
                row = rows - 1 - row;
        }

        return new CardSlot
        {
            X = startX + col * (cellW + gapPx),
            Y = startY + row * (cellH + gapPx)
        };
    }

    /// <summary>
    /// Silhouette 7-card layout.
    /// Skips grid slot 4 for blanks. Centered within the inset page.
    /// </summary>
    private CardSlot CalculateSilhouette7Slot(int index, bool isBack, int cols, double startX, double startY, double cellW, double cellH, double gapPx, BackFlipMode flipMode)
    {
        // Indices from 4 on shift by one, leaving grid cell 4 empty: index 4 takes cell 5.
        int effectiveIndex = index < 4 ? index : index + 1;
        var row = effectiveIndex / cols;
        var col = effectiveIndex % cols;

        if (isBack)
        {
            if (flipMode == BackFlipMode.FlipHorizontal || flipMode == BackFlipMode.FlipBoth)
                col = cols - 1 - col;
            // The vertical flip mirrors across two rows with 1 − row, whatever the configured row
            // count.
            if (flipMode == BackFlipMode.FlipVertical || flipMode == BackFlipMode.FlipBoth)
                row = 1 - row;
        }

        return new CardSlot
        {
            X = startX + col * (cellW + gapPx),
            Y = startY + row * (cellH + gapPx)
        };
    }

    /// <summary>
    /// Silhouette 10-card layout.
    /// Indices 0, 1, 8 and 9 (after back-page mapping) are rotated 90° and centered
    /// within their footprint; back pages remap each slot through a fixed table.
    /// </summary>
    private CardSlot CalculateSilhouette10Slot(int index, bool isBack, LayoutConfig config, double startX, double startY, double cellW, double cellH)
    {
        // Any flip mode other than None remaps Silhouette10 back pages; the modes are not told
        // apart here.
        bool is180 = isBack && config.BackFlipMode != BackFlipMode.None;

        // Upright cells of rows 2 and 3 start one card width down, below the rotated top row, and
        // sit cellW apart with no gap.
        var grid = new[]
        {
            (startX,           startY),
            (startX + cellH,   startY),
            (startX,           startY + cellW),
            (startX + cellW,   startY + cellW),
            (startX + 2*cellW, startY + cellW),
            (startX,           startY + cellW + cellH),
            (startX + cellW,   startY + cellW + cellH),
            (startX + 2*cellW, startY + cellW + cellH),
            (startX + cellW,   startY + 2*cellW + 2*cellH - cellW),
            (startX + 2*cellW, startY + 2*cellW + 2*cellH - cellW),
        };

        // Back page mapping: slot index → mapped index
        var backMap = new[] { 8, 9, 5, 6, 7, 2, 3, 4, 0, 1 };
        // Back index 0 maps to 8 and back index 5 to 2, so the top and bottom rows swap and the
        // two upright rows trade places.
        int mappedIndex = is180 ? backMap[index] : index;

        // Rotation check uses mapped index (mapped 0,1,8,9 are rotated)
        bool isRotated = mappedIndex < 2 || mappedIndex >= 8;
        double x, y;
        if (is180)
        {
            var pos = CalculateSilhouette10BackPosition(mappedIndex, grid, startX, startY, cellW, cellH);
            x = pos.x;
            y = pos.y;
        }
        else
        {
            var pos = CalculateSilhouette10FrontPosition(index, grid, startX, startY, cellW, cellH);
            x = pos.x;
            y = pos.y;
        }

        // Rotated cards: the slot is their footprint (as for horizontal layouts); the positions
        // above stand one (card height − card width) below it
        if (isRotated)
            y -= cellH - cellW;

        // At 300 DPI, front index 0 starts at startY + 1039.4 − 744.1, and the shift brings it
        // back to startY, so its rotated footprint fills the grid's top.
        return new CardSlot
        {
            X = x,
            Y = y,
            RotationDegrees = isRotated ? 90 : 0
        };
    }

    private (double x, double y) CalculateSilhouette10FrontPosition(int index, (double x, double y)[] grid, double startX, double startY, double cellW, double cellH)
    {
        // Top rotated cards sit side by side from the left edge, one card height apart. Bottom
        // rotated cards end at three card widths. Positions 0, 1, 8 and 9 carry the cellH − cellW
        // offset that the caller subtracts.
        return index switch
        {
            0 => (startX, startY + cellH - cellW),                                          // top_row_3
            1 => (startX + cellH, startY + cellH - cellW),                                  // top_row_2
            2 => grid[2],                                                                   // row_1
            3 => grid[3],                                                                   // row_2_1
            4 => grid[4],                                                                   // row_2_2
            5 => grid[5],                                                                   // row_3_1
            6 => grid[6],                                                                   // row_3_2
            7 => grid[7],                                                                   // row_3_3
            8 => (startX + 3*cellW - 2*cellH, startY + 3*cellH),                             // row_4_1
            9 => (startX + 3*cellW - cellH,   startY + 3*cellH),                             // row_4_2
            _ => grid[index]
        };
    }

    private (double x, double y) CalculateSilhouette10BackPosition(int mappedIndex, (double x, double y)[] grid, double startX, double startY, double cellW, double cellH)
    {
        // Mirrors the front: mapped top cards end at three card widths, mapped bottom cards start
        // at the left edge, and upright cells reuse the grid.
        return mappedIndex switch
        {
            0 => (startX + 3*cellW - 2*cellH, startY + cellH - cellW),  // top_row_3
            1 => (startX + 3*cellW - cellH,   startY + cellH - cellW),  // top_row_2
            8 => (startX, startY + 3*cellH),                              // row_4_1
            9 => (startX + cellH, startY + 3*cellH),                      // row_4_2
            _ => grid[mappedIndex]                                        // unchanged
        };
    }
}
