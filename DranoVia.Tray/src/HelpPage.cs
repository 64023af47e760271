/*
 * Builds a read-only help screen from a fixed list of question-and-answer pairs. The constructor
 * walks the Entries array once and turns each pair into two auto-sized labels stacked in a single
 * scrolling column. It then docks that column beneath a "Help" heading. The page keeps no state of
 * its own beyond these child controls, and every string it shows comes from the array, so changing
 * the help means editing Entries. Colours and fonts are taken from Theme's members, and nothing on
 * the page reacts to input apart from scrolling.
 */
namespace DranoVia.Tray;

using System.Drawing;
using System.Windows.Forms;

/// <summary>Plain-language answers for the people this app is actually for.</summary>
internal sealed class HelpPage : Panel
{
    /// <summary>
    /// Holds every help entry in display order, and each tuple becomes one question label followed
    /// by one answer label. Because the field is static, the array is built once and shared by
    /// every HelpPage instance. Answers are ordinary text: "\n\n" separates paragraphs and lines
    /// starting with "   •  " stand in for bullets, since a Label renders newline characters as
    /// line breaks but has no list formatting. Backslashes in folder paths are doubled because
    /// these are regular, not verbatim, string literals. A duplicate question would simply be shown
    /// twice. An empty array would leave only the heading.
    /// </summary>
    private static readonly (string Question, string Answer)[] Entries =
    [
        ("What model files does it read?",
            "Safetensors, GGUF, and PyTorch saves (.pth, .pt, .ckpt) — all identified from their tensor names. "
          + "Language models from llama.cpp, LM Studio and Ollama sit on their own shelf (models\\llm\\llama, \\qwen35, \\phi3 …), "
          + "while GGUF quantizations of diffusion models land beside their full-precision counterparts in diffusion_models — "
          + "even when the file declares the wrong architecture, which quantizers do surprisingly often. "
          + "No tensor data is read in any format, so scanning a terabyte takes seconds."),
        ("Is it safe to scan .pth and .ckpt files?",
            "Yes — they are never loaded. A PyTorch save is a zip around a pickle, and loading a pickle is what "
          + "runs code; DranoVia instead walks the pickle's instructions and reads out the names, constructing "
          + "nothing and executing nothing. That is what lets it sort the upscaler and detector world, almost all of "
          + "which is published in this format and no other. A trainer's own working files — optimizer states, gradient "
          + "banks, resume checkpoints — are recognized and left out of the library."),
        ("What kinds of model does it sort?",
            "Everything a modern setup accumulates, each on its own shelf: checkpoints, diffusion models, LoRAs, VAEs, "
          + "text encoders, embeddings, ControlNets, IP-Adapters, style models, upscalers and latent upscalers, "
          + "model patches (SUPIR, USO, PuLID, VACE modules…), detection and depth helpers, audio encoders, speech "
          + "and music models, and language models. Anything it can't place goes to browse\\unsorted rather than being lost."),

        ("How do I get my models to show up?",
            "Settings → Model sources → Add… and pick any folder that contains model files (it's scanned recursively). "
            + "DranoVia classifies every model by reading its file header — no filenames needed — and builds the "
            + "organized drive. Your files never move: the drive is a live view, and nothing is written to your model disks."),
        ("Do my models have to be on one drive?",
            "No — that's the whole point. Add folders from as many disks as you like; models of the same kind and "
            + "family appear together in one folder, with no per-disk subfolders. The drive is a real filesystem "
            + "(built on WinFsp, installed alongside DranoVia) serving each file from wherever it actually lives."),
        ("Where do new and removed models go? (the Save and Trash folders)",
            "Two folders, both set in Settings. The save folder is required — there's deliberately no default, because "
            + "it decides where your downloads physically land, and guessing would mean either writing into an app's "
            + "own model folder (so that app then lists every saved model twice) or making a folder at the root of one "
            + "of your drives uninvited:\n\n"
            + "   •  \"Save folder files to\" — the real home for anything you add through DranoVia: files dropped "
            + "into the drive's Save folder, or downloaded with 'tv pull'. Put it on a disk with room to grow, ideally "
            + "the same disk as your models so filing is an instant move, and outside any folder you already scan. "
            + "Until it's set the drive has no Save folder at all — a drop zone that can't file anything would be "
            + "worse than none.\n"
            + "   •  \"Trash folder\" — where Dedupe moves duplicate copies. Nothing is ever deleted: the space comes "
            + "back only when you empty this folder yourself, so until then every removal is reversible.\n\n"
            + "Both are organized into kind and family subfolders (loras\\flux, checkpoints\\sdxl, and so on), so if "
            + "you ever open them in Explorer — or stop using DranoVia altogether — they still make perfect "
            + "sense. Files already on the same disk as the folder move instantly; ones from another disk are copied "
            + "across, which is slower but works fine — with a library spread over several drives, some of that is "
            + "unavoidable wherever you put these."),
        ("Can I delete a model from the drive?",
            "Yes — and it goes to your trash folder, not the Recycle Bin and not oblivion. Delete it from Explorer "
            + "anywhere on the drive and the real file is moved to the trash you chose in Settings, filed under "
            + "kind\\family like everything else. Nothing is destroyed until you empty that folder yourself.\n\n"
            + "It disappears from every view at once, which is right: models\\, browse\\by-family, browse\\by-medium "
            + "and any view of your own were all showing you the same single file. That's also why it can't be a "
            + "straight delete — tidying up what looks like a duplicate in one browse tree would otherwise destroy "
            + "your only copy.\n\n"
            + "Files in the Save folder are the exception: those are your own drops, not catalogued models, so "
            + "deleting one there deletes it. And with no trash folder set, deleting is refused rather than guessed at."),
        ("How do I find a model when I don't know its family?",
            "Open the drive's browse folder. There are two ways in:\n\n"
          + "   •  browse\\by-medium — what a model makes rather than what it is: image, video, audio, 3d, language, utility. "
              + "So \"something to make a video with\" is the drive's browse\\by-medium\\video, and its "
              + "LoRAs are under that. Text encoders and helpers sit with the medium they serve.\n"
          + "   •  browse\\by-family — every model of one family together, whatever kind it is: all your Flux checkpoints, "
              + "LoRAs and VAEs in one place.\n\n"
            + "Both are free, and both are the same files seen another way — nothing is copied. "
          + "The Metadata tab's search box finds a model by name if you'd rather type."),
        ("How do I use the drive in my apps?",
            "Point any app at the drive's models tree — e.g. its models\\loras\\flux folder. The names follow the "
            + "ComfyUI convention (checkpoints, loras, vae, text_encoders…). For ComfyUI specifically, Tools → "
            + "Wire ComfyUI… writes its extra_model_paths.yaml for you."),
        ("How do I add a new model so it files itself?",
            "Put it in the drive's Save folder — a universal drop zone. Because the drive is a real filesystem, "
            + "anything can write straight to it:\n\n"
            + "   •  set it as your browser's download folder, or \"Save link as…\" into it\n"
            + "   •  drag models in from Explorer, a NAS or a USB drive\n"
            + "   •  point a trainer or merge script at it as its output folder\n"
            + "   •  run 'tv pull <url>' to download one there\n\n"
            + "Whatever lands is identified by its header within seconds, moved into your save folder (Settings) "
            + "under kind\\family, and appears in the right place on the drive. You never have to decide where a "
            + "model goes again. Anything that isn't a model file is simply left alone."),
        ("How do I send checkpoints and LoRAs to different drives?",
            "Settings → Routing rules → Add…: pick a kind and/or family and a destination. First matching rule wins; "
            + "anything unmatched goes to the save folder. The kind\\family subfolders are still created below each "
            + "destination.\n\nA destination needs to be inside one of your model sources — otherwise models routed "
            + "there are never scanned, so they'd never appear on the drive and would look lost. If you pick a "
            + "folder that isn't, you'll be told, and offered the chance to add it as a source at the same time."),
        ("How do I get preview images and trigger words?",
            "Tools → Enrich from Civitai, choosing a batch beside it: the next 100, 500, 2,000, or everything left. "
            + "Models are identified by their file hash — never by name — and previews plus metadata are written "
            + "next to your real model files, in the convention ComfyUI-Manager and Civitai Helper read.\n\n"
            + "Smallest files go first, so LoRAs (the likeliest hits) come back quickly. Anything already looked up "
            + "is skipped, so runs continue where the last one stopped and a big batch is just several small ones "
            + "without the clicking. Hashing reads every byte, and lookups are paced so as not to hammer Civitai, "
            + "so large batches take a while — the app keeps working throughout. Note: Civitai blocks its API in "
            + "some regions (including the UK); if every lookup fails, connect through a VPN and retry."),
        ("How do I free up disk space?",
            "Dedupe → Analyze library. It fingerprints same-size files (near-instant, even for huge checkpoints) and "
            + "shows identical copies grouped, with kind and family filters. Checked copies move to the trash folder, "
            + "and the oldest copy of each group stays put.\n\nNothing is deleted, so the space doesn't actually come "
            + "back until you empty that folder yourself — that's the point, since it makes every removal reversible "
            + "until you're sure. Use \"Open trash folder\" on the Dedupe page, the same entry in the tray menu, or "
            + "Open beside the trash folder in Settings, then delete what's inside once you're happy."),
        ("How do I edit a model's title, tags or preview art?",
            "Metadata → type in the search box to find a model from the index (or Open model… to browse). Edit the "
            + "fields, Set image… to add preview art — drag and scroll in the crop window to frame it, and pick an "
            + "aspect ratio — then Save into file. Edits are written into the safetensors header itself, so they "
            + "travel with the file to any app or machine."),
        ("How do I make my own browse trees?",
            "The Views tab in the sidebar. Press a preset to start — \"video work\", \"loras by base model\", "
            + "\"models only\", \"by disk\" — then change anything you like and press Save view. Each view becomes a "
            + "tree under the drive's browse folder.\n\nA view has two halves:\n\n"
            + "   •  Layout — the folders to build, using the tokens {kind} {family} {medium} {format} {year} {drive}. "
            + "So {drive}\\{kind}\\{family} builds browse\\by disk\\<each disk>\\loras\\flux.\n"
            + "   •  Include — tick only the mediums, kinds or families this view should hold. Nothing ticked in a "
            + "column means all of it, so an empty Include gives you the whole library. This is what makes a view "
            + "worth having: a tree of just your video LoRAs beats another copy of everything.\n\n"
            + "As you edit, the line by the Save button tells you how many models the view would hold and how many "
            + "folders it would build — so you can see a filter working before you commit to it. Views never hide "
            + "or move anything: every model is always in models\\ regardless."),
        ("How do I check my files aren't corrupted?",
            "Tools → Verify integrity re-hashes models against their recorded fingerprints, oldest-verified first, "
            + "so repeated runs sweep your whole library. A same-size content change is flagged loudly — that's bit "
            + "rot or a broken download."),
        ("Why does Explorer crash on some models' Properties?",
            "A Windows bug, not your files: about 1 in 256 safetensors files starts with a byte Windows mistakes for a "
            + "certificate, adding a \"Digital Signatures\" tab that crashes Explorer when opened. Every other tab is "
            + "safe. Tools → Audit files lists which of your models carry the unlucky byte."),
        ("Is anything locked, or paid for?",
            "No. Every feature is free — the drive, the classifier, auto-filing, dedupe, views, the metadata "
            + "editor, all of it. No trial, no clock, no account, no telemetry, nothing held back.\n\n"
            + "There's a Buy Me a Coffee link on the Support page if it saved you time and you feel like saying "
            + "thanks. It's entirely optional and unlocks nothing, because there's nothing to unlock."),
        ("How do I move to a new PC?", "Install DranoVia and add your model folders as sources. That's it — the catalog rebuilds itself on the first scan, and nothing needs transferring or reactivating."),
        ("How do I change the drive letter?", "Settings → Drive letter — the dropdown lists only letters that are actually free — then Save settings. The drive remounts immediately; update any apps you pointed at the old letter."),
        ("Which drive letter should I pick?",
            "A high one. Windows gives every drive you plug in the lowest free letter it can find, so a USB stick "
            + "connected while DranoVia is closed can quietly take a low letter and hold it. Letters near the "
            + "end of the alphabet are almost never claimed that way, which is why the dropdown lists the highest "
            + "first.\n\nIf it does happen, nothing is lost: DranoVia notices on startup and offers to either "
            + "move itself to a free letter or move the other drive off yours (Windows asks permission for that one)."),
        ("How do I stop scanning a folder?", "Settings → Model sources → select it → Remove. Its files stay exactly where they are — they just leave the organized drive. A source on an unplugged drive keeps its catalog entries until you remove it."),
        ("How do I update the app?", "It checks once a day by itself. When an update exists you'll get a notification and an \"Update to…\" entry at the top of the tray menu — one click downloads, updates and relaunches."),
        ("Where is my data stored?", "Settings, catalog and license: %LOCALAPPDATA%\\DranoVia. The organized drive lives on the same disk as your models (shown on the Status page), and the dedupe trash folder next to it. Uninstalling removes the app but never your models, catalog or license.")
    ];

    /// <summary>
    /// Layout depends on the order of steps here: the panel's own properties are set first, the
    /// column is filled, and then the column and heading are added in a specific order. That order
    /// decides which control docks first (see below).
    /// </summary>
    public HelpPage()
    {
        // Only the panel gets an explicit background colour. The labels and the flow panel never
        // set BackColor, so through WinForms' ambient property behaviour they show the parent's
        // colour instead of the default control grey.
        this.BackColor = Theme.Background;
        // Panel padding shrinks the area that docked children are laid out in. Both the heading
        // and the scrolling column therefore sit 20 px in from the left and right edges and 16 px
        // from the top and bottom, with no margins needed on the docked controls themselves.
        this.Padding = new Padding(20, 16, 20, 16);

        // Pairing TopDown with WrapContents = false keeps every label in one column. With wrapping
        // on, a top-down flow panel would start a second column once the labels reached the
        // bottom, rather than scrolling. AutoScroll adds the vertical scrollbar once the stacked
        // labels are taller than the space left below the heading. Dock Fill makes the column take
        // whatever room the Top-docked heading leaves.
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        // Each tuple is deconstructed by element position into question and answer, and two labels
        // are added per entry. With the 24 entries in the array, the column ends up holding 48
        // labels, alternating question then answer. Their order in Controls is their on-screen
        // order from top to bottom.
        foreach (var (question, answer) in Entries)
        {
            // The question label has a top margin of 10 px and a bottom margin of 3 px, and the
            // preceding answer contributes 4 px of bottom margin. That gives a gap of 10 + 4 = 14
            // px between one pair and the next but only 3 px between a question and its own
            // answer, so each pair reads as a group. No MaximumSize is set, so AutoSize keeps each
            // question on a single line sized to its text.
            flow.Controls.Add(new Label
            {
                Text = question, Font = Theme.SubHeading, ForeColor = Theme.Text,
                AutoSize = true, Margin = new Padding(0, 10, 0, 3)
            });
            // With AutoSize on, MaximumSize (660, 0) caps the width at 660 px while a height of 0
            // places no limit on height. Long answers therefore wrap at 660 px and grow as tall as
            // they need. For example, a five-paragraph answer becomes one tall label rather than
            // being clipped. The Subtle colour and Base font set the answer apart from the
            // question above it.
            flow.Controls.Add(new Label
            {
                Text = answer, Font = Theme.Base, ForeColor = Theme.Subtle,
                AutoSize = true, MaximumSize = new Size(660, 0), Margin = new Padding(0, 0, 0, 4)
            });
        }

        // The flow panel is added before the heading on purpose. WinForms lays out docked controls
        // in reverse z-order, starting from the last one added. The heading, added next, is docked
        // to the top first, and the Fill panel then takes only the remaining space. If the two Add
        // calls were swapped, the Fill panel would claim the whole client area first and the
        // heading would be laid out over the top of the column.
        this.Controls.Add(flow);
        // A label docked to the top stretches to the panel's full width, and AutoSize sets its
        // height from the Heading font. The label's own bottom padding of 4 px adds space inside
        // the label beneath the text, which separates the title from the first question. That
        // question also brings its own 10 px top margin.
        this.Controls.Add(new Label
        {
            Text = "Help", Font = Theme.Heading, ForeColor = Theme.Text, AutoSize = true,
            Dock = DockStyle.Top, Padding = new Padding(0, 0, 0, 4)
        });
    }
}
