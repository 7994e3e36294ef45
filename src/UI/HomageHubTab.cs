/*
 * Builds the "Homage" hub tab as a declarative node tree and supplies its portal summary. If
 * Eikthyr is not yet defeated and debug buttons are off, both the summary and the view show a
 * locked state. Otherwise the view places a sub-tab chip strip above a master-detail pane. The
 * master is a read-only deity wheel, and the detail shows the overview card, discovered offerings
 * or spellbook for the chosen deity. The chosen sub-view and deity live on the instance between
 * builds. Chip, wheel and debug-button callbacks change that state or the favor data, then call
 * ctx.RequestRebuild so BuildView runs again with the new values.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingHomage.Config;
using VikingHomage.Core;
using VikingLib.UI.Hub;
using VikingLib.UI.Hub.Core;
using VikingLib.UI.Hub.Rendering;

namespace VikingHomage.UI
{
    public sealed class HomageHubTab : IStructuredHubTab
    {
        /// <summary>
        /// Used both as this tab's Id and by the plugin to unregister the tab, so the two must stay
        /// equal.
        /// </summary>
        public const string TabId = "homage";

        private enum SubView { Overview, Offerings, Spellbook }

        /// <summary>
        /// Static, so it is shared by all instances and loaded lazily on first access to HubIcon.
        /// </summary>
        private static Sprite _hubIcon;
        private SubView _activeSubView = SubView.Overview;
        /// <summary>
        /// Starts at the enum's default value, so the first DeityId member is selected until the
        /// wheel is clicked.
        /// </summary>
        private DeityId _selectedDeity;

        public string Id => TabId;
        public string DisplayName => "Homage";
        public int SortOrder => 40;

        /// <summary>
        /// Caches the sprite on the first load. If LoadEmbeddedSprite returns null, the field stays
        /// null and the load is retried on the next access.
        /// </summary>
        public Sprite HubIcon =>
            _hubIcon ?? (_hubIcon = VikingHubTheme.LoadEmbeddedSprite(typeof(HomageHubTab).Assembly, "hub_homage.png"));

        public HubPortalSummary GetPortalSummary()
        {
            var p = Player.m_localPlayer;
            // Without a local player there is no favor data, so a placeholder summary with no pips
            // is returned.
            if (p == null)
            {
                return new HubPortalSummary("No active character", null,
                    "Deity favor, dormancy & campfire offerings.", null);
            }

            // Gate entire system behind first boss kill
            if (!FavorEngine.HasDefeatedBoss(p, "defeated_eikthyr") && !ModConfig.EnableDebugHubButtons.Value)
            {
                return new HubPortalSummary("Defeat Eikthyr to unlock", null,
                    "Homage becomes active once Eikthyr is defeated.", null);
            }

            int awakened = 0;
            bool disfavored = false;
            // One pip per deity, in DeityDefinition.All order.
            var pips = new List<HubPortalPip>(DeityDefinition.All.Length);

            for (int i = 0; i < DeityDefinition.All.Length; i++)
            {
                var def = DeityDefinition.All[i];
                bool isAwakened = FavorEngine.IsAwakened(p, def.Id);
                // A deity counts as disfavored only if it is awakened and the disfavor indicator
                // is enabled, so dormant deities never make the summary show "Disfavored".
                bool isDisfavored = isAwakened && ModConfig.ShowDisfavorIndicator.Value
                    && FavorEngine.IsDisfavored(p, def.Id);

                if (isAwakened) awakened++;
                if (isDisfavored) disfavored = true;

                // Dormant pips get a null tone, disfavored ones "negative" and the rest
                // "positive". For example, two awakened deities with one of them disfavored give
                // "2/5 Awakened" and the status text "Disfavored".
                string tone = !isAwakened ? null : isDisfavored ? "negative" : "positive";
                pips.Add(new HubPortalPip(def.DisplayName, isAwakened, tone));
            }

            return new HubPortalSummary(
                $"{awakened}/5 Awakened",
                disfavored ? "Disfavored" : null,
                "Deity favor, dormancy & campfire offerings.",
                pips);
        }

        public HubView BuildView(HubViewContext ctx)
        {
            var view = new HubView
            {
                ViewTitle = "Homage",
                ShowBackToHub = true
            };

            var p = Player.m_localPlayer;

            // ---- Locked state: player hasn't defeated Eikthyr ----
            if (p != null && !FavorEngine.HasDefeatedBoss(p, "defeated_eikthyr")
                && !ModConfig.EnableDebugHubButtons.Value)
            {
                var lockedScroll = new ScrollColumnNode
                {
                    Id = "HomageLockedScroll",
                    ItemGap = 14f
                };
                var lockedCard = new CardNode
                {
                    Id = "HomageLockedCard",
                    Title = "The Gods Do Not Yet Watch",
                    Subtitle = "Defeat Eikthyr to awaken Divine Homage"
                };
                lockedCard.Children.Add(new TextNode
                {
                    Text = $"The Homage system, Blót Wheel offerings, and the Spell Radial ({ModConfig.SpellRadialHotkey.Value}) only become active once you have defeated Eikthyr.\n\nSlay the first Forsaken and Hugin will bring word when the gods turn their gaze toward you."
                });
                lockedScroll.Children.Add(lockedCard);
                view.Root = lockedScroll;
                return view;
            }

            // Computed once per build and passed into the overview card, so all of its stat rows
            // use the same values.
            float cap = FavorEngine.GetFavorCap(p);
            float threshold = FavorEngine.GetDisfavorThreshold(p);
            string nextMilestone = FavorEngine.GetNextMilestoneLabel(p);
            // The config stores a fraction, so a rate of 0.02 is shown as 2.0.
            float decayPct = ModConfig.DailyDecayRate.Value * 100f;

            // Master column: sub-tab chip strip + deity wheel.
            var subTabs = new SubTabBarNode
            {
                Id = "HomageSubTabs",
                SummaryText = p == null
                    ? "No active character"
                    : $"{_selectedDeity} Selected  •  Cap {cap:F0}",
                OnTabSelected = tabId =>
                {
                    SubView nextView;
                    // Lower-casing lets tab ids match regardless of case, and any unknown id falls
                    // back to Overview.
                    switch (tabId.ToLowerInvariant())
                    {
                        case "offerings":
                            nextView = SubView.Offerings;
                            break;
                        case "spellbook":
                            nextView = SubView.Spellbook;
                            break;
                        default:
                            nextView = SubView.Overview;
                            break;
                    }

                    // A rebuild is requested only when the sub-view actually changes, so clicking
                    // the active chip does nothing.
                    if (_activeSubView != nextView)
                    {
                        _activeSubView = nextView;
                        ctx.RequestRebuild();
                    }
                }
            };

            // These chip ids must match the strings in the OnTabSelected switch, or the chip would
            // fall through to Overview.
            subTabs.Tabs.Add(new FilterChip("overview", "Overview", _activeSubView == SubView.Overview));
            subTabs.Tabs.Add(new FilterChip("offerings", "Offerings", _activeSubView == SubView.Offerings));
            subTabs.Tabs.Add(new FilterChip("spellbook", "Spellbook", _activeSubView == SubView.Spellbook));

            // Read-only wheel render into hub content rect
            var wheelView = new CustomViewNode
            {
                Id = "HomageWheelSelector",
                MinHeight = 460f,
                RenderInto = rt =>
                {
                    // The wheel is drawn at 440 inside the node's 460 minimum height. Clicking a
                    // deity stores it as the selection, plays a sound and rebuilds, which swaps
                    // the detail pane to that deity.
                    OfferingModalUI.BuildReadOnlyWheel(rt, 440f, _selectedDeity, deity =>
                    {
                        _selectedDeity = deity;
                        VikingHubTheme.PlaySfx("sfx_gui_select");
                        ctx.RequestRebuild();
                    });
                }
            };

            var def = DeityDefinition.Get(_selectedDeity);

            HubNode detail;
            // The detail pane is rebuilt from scratch on every build, driven by the sub-view
            // stored on the instance.
            switch (_activeSubView)
            {
                case SubView.Offerings:
                    detail = BuildOfferingsDetail(p, def);
                    break;
                case SubView.Spellbook:
                    detail = BuildSpellbookDetail(ctx, p, def);
                    break;
                default:
                    detail = BuildOverviewDetail(ctx, p, def, cap, threshold, nextMilestone, decayPct);
                    break;
            }

            var masterDetail = new MasterDetailNode
            {
                Id = "HomageMasterDetail",
                Master = wheelView,
                MasterRatio = 0.48f,
                Detail = detail
            };

            view.Root = new SplitPaneNode
            {
                Id = "HomageRoot",
                First = subTabs,
                Second = masterDetail,
                Horizontal = false,
                SplitRatio = 0.001f
            };

            return view;
        }

        private static HubNode BuildOverviewDetail(HubViewContext ctx, Player player, DeityDefinition def,
            float cap, float threshold, string nextMilestone, float decayPct)
        {
            var scroll = new ScrollColumnNode
            {
                Id = "HomageDetailScroll",
                ItemGap = 14f
            };
            scroll.Children.Add(BuildDeityCard(ctx, player, def, cap, threshold, nextMilestone, decayPct));
            return scroll;
        }

        private static HubNode BuildSpellbookDetail(HubViewContext ctx, Player player, DeityDefinition def)
        {
            var scroll = new ScrollColumnNode
            {
                Id = "HomageSpellbookScroll",
                ItemGap = 12f
            };

            // Known spells are counted first so the header badge can show, for example, "2 / 5
            // Known" before the individual cards are added.
            var spells = SpellCatalog.GetAllByDeity(def.Id);
            int knownCount = 0;
            for (int i = 0; i < spells.Count; i++)
            {
                if (SpellCatalog.IsUnlocked(player, spells[i]))
                {
                    knownCount++;
                }
            }

            var card = new CardNode
            {
                Id = $"SpellbookCard_{def.Id}",
                Title = $"{def.DisplayName}'s Spellbook",
                Subtitle = $"Rituals and blessings granted by {def.DisplayName}.",
                HeaderBadge = $"{knownCount} / {spells.Count} Known"
            };
            scroll.Children.Add(card);

            bool favorAwakened = FavorEngine.IsAwakened(player, def.Id);
            bool showHidden = ModConfig.ShowAllSpellsInSpellbook.Value;
            bool debugEnabled = ModConfig.EnableDebugHubButtons.Value;

            // With hidden spells off and none unlocked, only a hint is shown and no spell cards
            // are added.
            if (!showHidden && knownCount == 0)
            {
                card.Children.Add(new TextNode(
                    $"Awaken {def.DisplayName} at a campfire and prove your worth against the Forsaken to learn their blessings.",
                    TextStyle.Body,
                    TextAlign.Left));
                return scroll;
            }

            for (int idx = 0; idx < spells.Count; idx++)
            {
                var spell = spells[idx];
                bool unlocked = SpellCatalog.IsUnlocked(player, spell);
                // Locked spells are listed only when ShowAllSpellsInSpellbook is on.
                if (!showHidden && !unlocked)
                {
                    continue;
                }

                string bodyText;
                if (unlocked)
                {
                    bodyText = spell.Description;
                }
                else
                {
                    // Each unmet condition adds one clause. If the deity is dormant and the boss
                    // is undefeated, the text reads "Unlock: Awaken <deity> at a campfire and
                    // Defeat <boss>."
                    var reasons = new List<string>();
                    if (!favorAwakened)
                    {
                        reasons.Add($"Awaken {def.DisplayName} at a campfire");
                    }
                    if (!FavorEngine.HasDefeatedBoss(player, spell.RequiredBossKey))
                    {
                        reasons.Add($"Defeat {FavorEngine.GetBossDisplayName(spell.RequiredBossKey)}");
                    }
                    bodyText = $"Unlock: {string.Join(" and ", reasons)}.";
                }

                var spellCard = new CardNode
                {
                    Id = $"SpellCard_{spell.Id}",
                    Title = spell.DisplayName,
                    HeaderBadge = unlocked ? $"{spell.FavorCost:F0} Favor" : "Locked"
                };

                // Horizontal row: icon left, description right via CustomViewNode
                spellCard.Children.Add(new CustomViewNode
                {
                    Id = $"SpellRow_{spell.Id}",
                    MinHeight = 68f,
                    RenderInto = rt =>
                    {
                        // The icon is a 56x56 square pinned to the left edge and vertically
                        // centered in the row.
                        var iconGo = new GameObject("SpellIcon", typeof(RectTransform), typeof(Image));
                        iconGo.transform.SetParent(rt, false);
                        var iconRt = iconGo.GetComponent<RectTransform>();
                        iconRt.anchorMin = new Vector2(0f, 0.5f);
                        iconRt.anchorMax = new Vector2(0f, 0.5f);
                        iconRt.pivot = new Vector2(0f, 0.5f);
                        iconRt.sizeDelta = new Vector2(56f, 56f);
                        iconRt.anchoredPosition = new Vector2(0f, 0f);
                        var img = iconGo.GetComponent<Image>();
                        // If a spell has no icon of its own, the hub icon is used instead.
                        img.sprite = WheelSpriteAtlas.LoadSpellIcon(spell.Id)
                                     ?? WheelSpriteAtlas.Load("hub_homage.png");
                        img.preserveAspect = true;
                        img.raycastTarget = false;
                        // Locked spells get a dimmed, semi-transparent tint, and the description
                        // text below uses matching muted colors.
                        img.color = unlocked ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.65f);

                        // Description stays inactive while it is being configured
                        var descGo = new GameObject("SpellDesc", typeof(RectTransform));
                        descGo.SetActive(false);
                        descGo.transform.SetParent(rt, false);
                        var descRt = descGo.GetComponent<RectTransform>();
                        descRt.anchorMin = new Vector2(0f, 0f);
                        descRt.anchorMax = new Vector2(1f, 1f);
                        // The 68 left inset leaves room for the 56-wide icon plus a 12 gap, and 4
                        // pads the other edges.
                        descRt.offsetMin = new Vector2(68f, 4f);
                        descRt.offsetMax = new Vector2(-4f, -4f);
                        var descTmp = descGo.AddComponent<TextMeshProUGUI>();
                        descTmp.font = UnityWidgetRenderer.ResolveActiveFont();
                        descTmp.text = bodyText;
                        descTmp.fontSize = 14f;
                        descTmp.color = unlocked
                            ? new Color(0.88f, 0.85f, 0.78f, 1f)
                            : new Color(0.65f, 0.62f, 0.58f, 0.9f);
                        descTmp.textWrappingMode = TextWrappingModes.Normal;
                        descTmp.alignment = TextAlignmentOptions.MidlineLeft;
                        descGo.SetActive(true);
                    }
                });

                if (debugEnabled && player != null)
                {
                    // Captured per card, so the button always flips that spell's current unlock
                    // state; after the rebuild its label swaps to match.
                    bool targetState = !unlocked;
                    spellCard.Children.Add(new ButtonNode(unlocked ? "Debug: Lock" : "Debug: Unlock", false)
                    {
                        OnClick = () =>
                        {
                            SpellCatalog.SetDebugUnlockOverride(player, spell.Id, targetState);
                            ctx.RequestRebuild();
                        }
                    });
                }

                scroll.Children.Add(spellCard);
            }

            return scroll;
        }

        private static HubNode BuildOfferingsDetail(Player player, DeityDefinition def)
        {
            var scroll = new ScrollColumnNode
            {
                Id = "HomageOfferingsScroll",
                ItemGap = 12f
            };

            // The badge compares the offerings discovered for this deity with the total size of
            // the offering database, for example "3 / 40".
            var discovered = FavorEngine.GetDiscoveredPrefabs(player, def.Id);
            var whitelisted = OfferingDatabase.Count;

            var card = new CardNode
            {
                Id = $"OfferingsCard_{def.Id}",
                Title = $"{def.DisplayName}'s Known Offerings",
                Subtitle = "Sacrifice items at a Campfire or Bonfire to record how each god receives them.",
                HeaderBadge = $"{discovered.Count} / {whitelisted}"
            };
            scroll.Children.Add(card);

            if (discovered.Count == 0)
            {
                card.Children.Add(new TextNode(
                    $"No offerings discovered for {def.DisplayName} yet.",
                    TextStyle.Body,
                    TextAlign.Left));
                return scroll;
            }

            var sortable = new List<(string name, bool rejected, float bonus, float baseValue, float favorGain)>(discovered.Count);
            for (int i = 0; i < discovered.Count; i++)
            {
                string prefab = discovered[i];
                string display = ResolveItemDisplayName(prefab);

                // Rejected offerings are still listed, with zeroed values, so the player can see
                // which gifts this deity refuses.
                if (OfferingDatabase.IsRejectedByDeity(prefab, def.Id))
                {
                    sortable.Add((display, true, 0f, 0f, 0f));
                    continue;
                }

                // Discovered prefabs that the database cannot evaluate for this deity are left out
                // entirely.
                if (!OfferingDatabase.TryEvaluateOffering(prefab, def.Id, out float baseValue, out float bonus))
                {
                    continue;
                }

                // Favor shown per offering, e.g. baseValue 4 with bonus 1.5 gives +6.0.
                float favorGain = baseValue * bonus;
                sortable.Add((display, false, bonus, baseValue, favorGain));
            }

            // Order is accepted before rejected (false sorts first), then bonus descending, then
            // baseValue descending, then name ignoring case.
            sortable.Sort((a, b) =>
            {
                int rejectCmp = a.rejected.CompareTo(b.rejected);
                if (rejectCmp != 0)
                {
                    return rejectCmp;
                }

                int bonusCmp = b.bonus.CompareTo(a.bonus);
                if (bonusCmp != 0)
                {
                    return bonusCmp;
                }

                int baseValueCmp = b.baseValue.CompareTo(a.baseValue);
                return baseValueCmp != 0 ? baseValueCmp : string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase);
            });

            for (int i = 0; i < sortable.Count; i++)
            {
                var entry = sortable[i];

                if (entry.rejected)
                {
                    card.Children.Add(new StatRowNode
                    {
                        Label = entry.name,
                        Value = "Rejected",
                        ToneKey = "negative"
                    });
                    continue;
                }

                // A bonus of exactly 1 gives "Accepted" with a flat tone. A bonus of 1.2 gives
                // "Favored" and 1.5 or more gives "Greatly Favored", both positive. Below 1 gives
                // "Accepted" with a muted tone.
                string tone = entry.bonus > 1f ? "positive" : entry.bonus < 1f ? "muted" : "flat";
                string rankLabel = entry.bonus >= 1.5f ? "Greatly Favored" : entry.bonus > 1f ? "Favored" : "Accepted";
                card.Children.Add(new StatRowNode
                {
                    Label = entry.name,
                    SingleSource = rankLabel,
                    Value = $"+{entry.favorGain:F1} Favor",
                    ToneKey = tone
                });
            }

            return scroll;
        }

        /// <summary>
        /// Falls back to the raw prefab name if ObjectDB is not ready, the prefab is unknown, it
        /// has no ItemDrop or its shared data is null. The name token is localized only when
        /// Localization exists.
        /// </summary>
        private static string ResolveItemDisplayName(string prefabName)
        {
            if (ObjectDB.instance != null)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (prefab != null && prefab.TryGetComponent<ItemDrop>(out var drop))
                {
                    var shared = drop.m_itemData?.m_shared;
                    if (shared != null)
                    {
                        return Localization.instance == null
                            ? shared.m_name
                            : Localization.instance.Localize(shared.m_name);
                    }
                }
            }

            return prefabName;
        }

        private static CardNode BuildDeityCard(HubViewContext ctx, Player player, DeityDefinition def,
            float cap, float threshold, string nextMilestone, float decayPct)
        {
            bool awakened = FavorEngine.IsAwakened(player, def.Id);
            float favor = FavorEngine.GetFavor(player, def.Id);
            // Disfavor is decided here by comparing favor with the threshold passed in, and only
            // for awakened deities with the indicator enabled.
            bool disfavored = awakened && ModConfig.ShowDisfavorIndicator.Value && favor < threshold;

            string stateText = !awakened ? "Dormant" : disfavored ? "Disfavored" : "Favored";
            string tone = !awakened ? "muted" : disfavored ? "negative" : "positive";

            var card = new CardNode
            {
                Id = $"DeityCard_{def.Id}",
                Title = def.DisplayName,
                Subtitle = def.Domain,
                HeaderBadge = stateText
            };

            card.Children.Add(new BadgeNode(stateText, tone));
            card.Children.Add(new ProgressBarNode
            {
                Label = "Favor",
                Value = favor,
                Max = cap,
                ValueText = $"{favor:F1} / {cap:F0}",
                ToneKey = tone
            });
            card.Children.Add(new StatRowNode { Label = "Disfavor Threshold", Value = $"{threshold:F0}", ToneKey = "flat" });
            card.Children.Add(new StatRowNode { Label = "Next Cap Milestone", Value = nextMilestone, ToneKey = "positive" });
            // A decay rate of zero shows "Disabled" instead of "0.0% / day".
            card.Children.Add(new StatRowNode { Label = "Daily Decay", Value = decayPct > 0f ? $"{decayPct:F1}% / day" : "Disabled", ToneKey = "flat" });

            // Each debug button changes this deity's favor, rebuilds the hub and refreshes the
            // offering modal if it is open, so both views show the same value.
            if (ModConfig.EnableDebugHubButtons.Value && player != null)
            {
                card.Children.Add(new BentoGridNode
                {
                    Id = $"DebugControls_{def.Id}",
                    Columns = 3,
                    Items =
                    {
                        new ButtonNode("-10 Favor", false)
                        {
                            OnClick = () =>
                            {
                                FavorEngine.SpendFavor(player, def.Id, 10f);
                                ctx.RequestRebuild();
                                OfferingModalUI.RefreshIfOpen();
                            }
                        },
                        new ButtonNode("+10 Favor", false)
                        {
                            OnClick = () =>
                            {
                                // Adds 10 by reading the current favor and writing it back through
                                // SetFavor.
                                FavorEngine.SetFavor(player, def.Id, FavorEngine.GetFavor(player, def.Id) + 10f);
                                ctx.RequestRebuild();
                                OfferingModalUI.RefreshIfOpen();
                            }
                        },
                        new ButtonNode("Reset", false)
                        {
                            OnClick = () =>
                            {
                                FavorEngine.ResetDeity(player, def.Id);
                                ctx.RequestRebuild();
                                OfferingModalUI.RefreshIfOpen();
                            }
                        }
                    }
                });
            }

            return card;
        }

        /// <summary>
        /// These lifecycle members do nothing because the content comes from BuildView. HandleBack
        /// always returns false.
        /// </summary>
        public void BuildContent(RectTransform container) { }
        public void OnShow() { }
        public void OnHide() { }
        public void OnRefresh() { }
        public bool HandleBack() { return false; }
        public void Dispose() { }
    }
}
