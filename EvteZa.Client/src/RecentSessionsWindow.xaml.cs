/*
 * Fills a history window from a list of recent sessions, turning each entry into display-ready
 * strings in the localizer's culture. An optional warning, given as a resource key, is shown above
 * the list. With no sessions, the window keeps its empty state and never binds the list.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EvteZa.Core;
using EvteZa.Localization;

namespace EvteZa.Client;

public partial class RecentSessionsWindow : Window
{
    internal RecentSessionsWindow(IReadOnlyList<RecentSession> sessions, Localizer strings, string? warning)
    {
        InitializeComponent();
        WindowAppearance.UseDarkCaption(this);
        if (warning is not null)
        {
            // The warning is a resource key rather than text, so the label follows later changes
            // to that resource.
            HistoryWarning.SetResourceReference(TextBlock.TextProperty, warning);
            HistoryWarning.Visibility = Visibility.Visible;
        }

        if (sessions.Count == 0)
        {
            // A corrupt file reads as empty; say so rather than showing a
            // blank page. An honest empty state is the no-history copy.
            if (warning == "HistoryReadError")
            {
                EmptyHistory.Visibility = Visibility.Collapsed;
            }
            // Returning here leaves the entry panel at its markup visibility, since only the
            // populated path reveals it.
            return;
        }

        // Dates use the "g" pattern (short date plus short time) of this culture, after conversion
        // from the stored time to local time.
        var culture = CultureInfo.GetCultureInfo(strings.Culture);
        HistoryList.ItemsSource = sessions
            .Select(entry => new HistoryRow(
                entry.EndedAt.ToLocalTime().ToString("g", culture),
                strings[entry.Direction switch
                {
                    RecentSessionDirection.DeviceIncoming => "HistoryDeviceIncoming",
                    RecentSessionDirection.DeviceOutgoing => "HistoryDeviceOutgoing",
                    _ => "HistoryTechnicianIncoming",
                }],
                entry.Participant ?? strings["HistoryUnknownParticipant"],
                strings[entry.Outcome switch
                {
                    RecentSessionOutcome.Interrupted => "HistoryInterrupted",
                    RecentSessionOutcome.Failed => "HistoryFailed",
                    RecentSessionOutcome.Expired => "HistoryExpired",
                    RecentSessionOutcome.AccessRevoked => "HistoryAccessRevoked",
                    _ => "HistoryEnded",
                }]))
            .ToArray();
        EmptyHistory.Visibility = Visibility.Collapsed;
        EntryPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Every field is already formatted text, so bindings need no converters.
    /// </summary>
    private sealed record HistoryRow(
        string Date,
        string Direction,
        string Participant,
        string Outcome);
}
