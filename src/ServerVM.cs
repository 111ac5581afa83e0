/*
 * View model for one server card, or for the Quick Play card when IsAuto is set, which mirrors the
 * status of AutoTarget. Display text, visibility and the status dot are computed on each read from
 * Entry and the latest ServerStatus. Set stores a new probe result and raises change notifications
 * so the bound view reads them again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace LanteTix
{
    public class ServerVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Entry is null on the Quick Play card, so members that read it check IsAuto or Entry
        /// first.
        /// </summary>
        internal ServerEntry Entry; internal ServerStatus Status; internal bool IsAuto;
        internal ServerVM AutoTarget;   // populated after probing, for naming the Quick Play card
        public string Name => IsAuto ? "Quick Play" : Entry.Name;
        public string Description
        {
            get
            {
                if (!IsAuto) return Entry.Description;
                return AutoTarget == null
                    ? "Joins the busiest server that has room."
                    : "Joins " + AutoTarget.Name + ", the busiest server with room.";
            }
        }
        public string Tag => IsAuto ? "RECOMMENDED" : (Entry.Tag ?? "").ToUpperInvariant();
        public Visibility TagVisibility => string.IsNullOrEmpty(Tag) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility DescVisibility => string.IsNullOrEmpty(Description) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>What actually caps this server: ours if set, otherwise whatever it reports.</summary>
        internal int Cap => Entry == null ? 0 : Entry.MaxPlayers > 0 ? Entry.MaxPlayers : (Status?.MaxPlayers ?? 0);
        internal bool Full => Status != null && Status.Online && Cap > 0 && Status.Players >= Cap;

        public string StatusText
        {
            get
            {
                if (IsAuto)
                {
                    // never leave the card blank
                    return AutoTarget?.StatusText ?? "…";
                }
                if (Status == null) return "…";
                if (!Status.Online) return "Offline";
                if (Status.Players < 0) return "Online";
                if (Full) return "Full";
                // With a cap this reads like "12 / 40", otherwise "1 player" or "12 players".
                return Cap > 0 ? Status.Players + " / " + Cap : Status.Players + (Status.Players == 1 ? " player" : " players");
            }
        }

        public string PingText
        {
            get
            {
                if (IsAuto) return AutoTarget?.PingText ?? "";
                var r = Entry.Region ?? "";
                if (Status == null || !Status.Online) return r;
                // Region is shown alone while offline or unprobed, and is joined to the ping with
                // a middle dot once online.
                return (r.Length > 0 ? r + " · " : "") + Status.PingMs + " ms";
            }
        }

        public Brush DotBrush
        {
            get
            {
                // Quick Play takes its colour from its target, and full servers use the Accent
                // resource instead of Online.
                var s = IsAuto ? AutoTarget : this;
                if (s == null || s.Status == null) return Brushes.Gray;
                if (!s.Status.Online) return (Brush)Application.Current.Resources["Red"];
                if (!s.Full) return (Brush)Application.Current.Resources["Online"];
                return (Brush)Application.Current.Resources["Accent"];
            }
        }

        internal void Set(ServerStatus s) { Status = s; Refresh(); }

        /// <summary>Notifies every property that depends on the probe result.</summary>
        internal void Refresh()
        {
            // Name and Description are included because the Quick Play card's text changes once
            // AutoTarget is set.
            foreach (var n in new[] { "Name", "Description", "StatusText", "PingText", "DotBrush" })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
