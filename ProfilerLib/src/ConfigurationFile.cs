/*
 * Keeps one in-memory XML document of settings under a MEProfiler root, and reads it from and
 * writes it to config.xml in a folder under the user's Personal folder. Load must run first. Until
 * it sets doc, the Set methods do nothing, and the Get methods and Save return false or null. Set
 * methods change only the in-memory tree, and nothing reaches disk until Save. Pipe profiler
 * settings are kept per device in profiler elements keyed by an sn attribute. Playback settings
 * are kept in one playback/palette element, whose text is the palette path and whose attributes
 * hold clutter and gain.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ProfilerLib.PipeProfiler;

namespace ProfilerLib
{
    public class ConfigurationFile
    {
        /// <summary>
        /// The trailing separator matters, because file paths are built by appending "config.xml"
        /// directly onto FullName.
        /// </summary>
        private DirectoryInfo savePath = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Northwind Profiler\\");

        /// <summary>
        /// Null until Load succeeds, and every other method checks it before touching the tree.
        /// </summary>
        private XDocument doc;

        /// <summary>
        /// Returns false only when the path cannot be turned into a FileInfo. A missing file yields
        /// a fresh document with empty application, playback and profilers sections, writes
        /// nothing, and still returns true. A file that is not well-formed XML makes XDocument.Load
        /// throw to the caller.
        /// </summary>
        public bool Load()
        {
            FileInfo fileInfo = null;

            try
            {
                fileInfo = new FileInfo(savePath.FullName + "config.xml");
            }
            catch (System.ArgumentException) { }
            catch (System.Security.SecurityException) { }

            if (fileInfo == null)
            {
                return false;
            }

            if (fileInfo.Exists)
            {
                using (FileStream stream = fileInfo.OpenRead())
                {
                    doc = XDocument.Load(stream);
                }
            }
            else
            {
                var root = new XElement("MEProfiler");

                doc = new XDocument(root);
                // The declaration only has an effect once Save writes the document out.
                doc.Declaration = new XDeclaration("1.0", "UTF-8", "no");

                var application = new XElement("application");
                root.Add(application);

                var playback = new XElement("playback");
                root.Add(playback);

                var profilers = new XElement("profilers");
                root.Add(profilers);
            }

            return true;
        }

        /// <summary>
        /// Writes one device's settings into its profiler element, creating the profilers section
        /// and the element if needed. An existing element keeps its sn and type attributes, but
        /// RemoveNodes drops all its children, so both sections are rebuilt rather than merged.
        /// Values go in as element content, which LINQ to XML renders culture-invariantly for
        /// numbers and by name for enums, matching how GetPipeProfilerConfiguration parses them
        /// back.
        /// </summary>
        public void SetPipeProfilerConfiguration(PipeProfilerDevice device, PipeProfilerConfiguration hardwareConfiguration)
        {
            if (doc == null)
            {
                return;
            }

            XElement root = doc.Root;

            XElement profilers = root.Element("profilers");
            if (profilers == null)
            {
                profilers = new XElement("profilers");
                root.Add(profilers);
            }

            XElement profiler = null;
            // Devices are matched on the decimal text of the serial number, the same form the sn
            // attribute gets when it is written below.
            profiler = profilers.Elements("profiler").Where(d => d.Attribute("sn").Value == device.DeviceID.SerialNumber.ToString()).FirstOrDefault();

            if (profiler == null)
            {
                profiler = new XElement("profiler",
                    new XAttribute("sn", device.DeviceID.SerialNumber),
                    new XAttribute("type", "pipe_profiler")
                );
                profilers.Add(profiler);
            }
            else
            {
                profiler.RemoveNodes();
            }

            ScanningParameters scanningParameters = hardwareConfiguration.ScanningParameters;
            XElement scanning_parameters = new XElement("scanning_parameters",
                new XElement("range", scanningParameters.Range),
                new XElement("vos", scanningParameters.VOS),
                new XElement("step_size", scanningParameters.StepSize),
                new XElement("arc_size", scanningParameters.ArcSize),
                new XElement("centre_angle", scanningParameters.CentreAngle),
                new XElement("pulse_width", scanningParameters.PulseWidth),
                new XElement("transmit_power", scanningParameters.TxPower),
                new XElement("samples", scanningParameters.Samples)
            );
            
            profiler.Add(scanning_parameters);

            XElement system_configuration = new XElement("system_configuration",
                new XElement("cable_counter",
                    new XAttribute("type", hardwareConfiguration.CableCounterType),
                    new XElement("ticks_per_metre", hardwareConfiguration.CableCounterTicksPerMetre)
                ),
                new XElement("compensation", hardwareConfiguration.Compensation),
                new XElement("head_alignment", hardwareConfiguration.HeadAlignment),
                new XElement("image_blanking", hardwareConfiguration.ImageBlanking)
                );

            profiler.Add(system_configuration);
        }

        /// <summary>
        /// Returns false, with hardwareConfiguration left null, when no document is loaded, there
        /// is no profilers section, or no profiler matches serialNumber. A matched element always
        /// gives true. A missing scanning_parameters or system_configuration section falls back to
        /// that type's parameterless constructor, and the switches ignore unknown child elements.
        /// </summary>
        public bool GetPipeProfilerConfiguration(ushort serialNumber, out PipeProfilerConfiguration hardwareConfiguration)
        {
            hardwareConfiguration = null;

            if (doc == null)
            {
                return false;
            }

            XElement root = doc.Root;

            XElement profilers = root.Element("profilers");
            if (profilers == null)
            {
                return false;
            }

            XElement profiler = null;
            profiler = profilers.Elements("profiler").Where(d => d.Attribute("sn").Value == serialNumber.ToString()).FirstOrDefault();
            if (profiler == null)
            {
                return false;
            }

            ScanningParameters scanningParameters;
            XElement scanning_parameters = profiler.Element("scanning_parameters");
            if (scanning_parameters != null)
            {
                // These preset defaults apply only to elements that are absent. A present element
                // that fails TryParse overwrites the value with the type's default, so a range of
                // "abc" becomes 0, not 1.0.
                float range = 1.0f;
                float vos = 1500;
                StepSize step_size = StepSize.step09Degree;
                ArcSize arc_size = ArcSize.arc360Degree;
                CentreAngle centre_angle = CentreAngle.centre180Degree;
                PulseWidth pulse_width = PulseWidth.width12us;
                int transmit_power = 4;
                ushort samples = 400;

                foreach (XElement scanning_element in scanning_parameters.Elements())
                {
                    switch (scanning_element.Name.ToString())
                    {
                        case "range":
                            // InvariantCulture keeps a decimal point readable whatever the
                            // machine's locale is.
                            float.TryParse(scanning_element.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out range);
                            break;
                        case "vos":
                            float.TryParse(scanning_element.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out vos);
                            break;
                        case "step_size":
                            Enum.TryParse(scanning_element.Value, out step_size);
                            break;
                        case "arc_size":
                            Enum.TryParse(scanning_element.Value, out arc_size);
                            break;
                        case "centre_angle":
                            Enum.TryParse(scanning_element.Value, out centre_angle);
                            break;
                        case "pulse_width":
                            Enum.TryParse(scanning_element.Value, out pulse_width);
                            break;
                        case "transmit_power":
                            int.TryParse(scanning_element.Value, out transmit_power);
                            break;
                        case "samples":
                            ushort.TryParse(scanning_element.Value, out samples);
                            break;
                    }
                }

                // TxPower is narrowed with a byte cast, which wraps in the default unchecked
                // context, so 260 becomes 4.
                scanningParameters = new ScanningParameters()
                {
                    StepSize = step_size,
                    ArcSize = arc_size,
                    CentreAngle = centre_angle,
                    PulseWidth = pulse_width,
                    TxPower = (byte)transmit_power
                };
                // Range, samples and vos are passed together through SetRange rather than set as
                // initializer properties.
                scanningParameters.SetRange(range, samples, vos);
            }
            else
            {
                scanningParameters = new ScanningParameters();
            }

            XElement system_configuration = profiler.Element("system_configuration");
            if (system_configuration != null)
            {
                double ticks_per_metre = 1.0;
                CableCounterType type = CableCounterType.None;
                short compensation = 0;
                HeadAlignment alignment = HeadAlignment.Forward;
                double imageBlanking = 0.0;

                foreach (XElement configuration_element in system_configuration.Elements())
                {
                    switch (configuration_element.Name.ToString())
                    {
                        case "cable_counter":
                            // The counter type is read from an attribute and ticks_per_metre from
                            // a child element, mirroring how SetPipeProfilerConfiguration writes
                            // cable_counter.
                            XElement xTPM = configuration_element.Element("ticks_per_metre");
                            if (xTPM != null)
                            {
                                double.TryParse(xTPM.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out ticks_per_metre);
                            }

                            XAttribute xCableCounterType = configuration_element.Attribute("type");
                            if (xCableCounterType != null)
                            {
                                Enum.TryParse(xCableCounterType.Value, out type);
                            }
                            break;
                        case "compensation":
                            short.TryParse(configuration_element.Value, out compensation);
                            break;
                        case "head_alignment":
                            Enum.TryParse(configuration_element.Value, out alignment);
                            break;
                        case "image_blanking":
                            double.TryParse(configuration_element.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out imageBlanking);
                            break;
                    }
                }

                hardwareConfiguration = new PipeProfilerConfiguration
                {
                    CableCounterTicksPerMetre = ticks_per_metre,
                    CableCounterType = type,
                    Compensation = compensation,
                    HeadAlignment = alignment,
                    ImageBlanking = imageBlanking
                };
            }
            else
            {
                hardwareConfiguration = new PipeProfilerConfiguration();
            }

            // Scanning parameters are attached last, whichever branch built each half of the
            // result.
            hardwareConfiguration.ScanningParameters = scanningParameters;

            return true;

        }

        /// <summary>
        /// Creates the playback and palette elements if they are missing. A null ChosenPaletteFile
        /// leaves the palette's existing text in place, while clutter and gain are always
        /// overwritten.
        /// </summary>
        public void SetPlaybackConfiguration(PlaybackConfiguration config)
        {
            if (doc == null)
            {
                return;
            }

            XElement root = doc.Root;

            XElement playback = root.Element("playback");
            if (playback == null)
            {
                playback = new XElement("playback");
                root.Add(playback);
            }

            XElement palette = playback.Element("palette");
            if (palette == null)
            {
                palette = new XElement("palette");
                playback.Add(palette);
            }

            if (config.ChosenPaletteFile != null)
            {
                palette.Value = config.ChosenPaletteFile.FullName;
            }
            palette.SetAttributeValue("clutter", config.PaletteClutter);
            palette.SetAttributeValue("gain", config.PaletteGain);
        }

        /// <summary>
        /// Returns null when no document is loaded or there is no playback section, but returns a
        /// default PlaybackConfiguration when only the palette element is missing. Each field is
        /// read independently. A path that FileInfo rejects leaves ChosenPaletteFile null, and a
        /// gain or clutter that is not a number keeps its 0 default. Parsed values are clamped to
        /// 0..1 by the property setters.
        /// </summary>
        public PlaybackConfiguration GetPlaybackConfiguration()
        {
            if (doc == null)
            {
                return null;
            }

            PlaybackConfiguration config = new PlaybackConfiguration();

            XElement root = doc.Root;

            XElement playback = root.Element("playback");
            if (playback == null)
            {
                return null;
            }

            XElement palette = playback.Element("palette");
            if (palette != null)
            {
                try
                {
                    config.ChosenPaletteFile = new FileInfo(palette.Value);
                }
                catch (ArgumentException) { }

                XAttribute xpg = palette.Attribute("gain");
                try
                {
                    if (xpg != null)
                    {
                        config.PaletteGain = float.Parse(xpg.Value, CultureInfo.InvariantCulture);
                    }
                }
                catch (FormatException) { }

                XAttribute xpc = palette.Attribute("clutter");
                try
                {
                    if (xpc != null)
                    {
                        config.PaletteClutter = float.Parse(xpc.Value, CultureInfo.InvariantCulture);
                    }
                }
                catch (FormatException) { }
            }

            return config;
        }

        /// <summary>
        /// Returns false only when no document is loaded. It creates the folder if needed, deletes
        /// any existing config.xml and writes the whole document afresh, so the file matches the
        /// in-memory tree exactly.
        /// </summary>
        public bool Save()
        {
            if (doc == null)
            {
                return false;
            }

            if (!savePath.Exists)
            {
                savePath.Create();
            }

            FileInfo fileInfo = null;
            try
            {
                fileInfo = new FileInfo(savePath.FullName + "config.xml");
            }
            catch (System.ArgumentException) { }
            catch (System.Security.SecurityException) { }

            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }

            using (FileStream stream = fileInfo.Create())
            {
                doc.Save(stream);
            }

            return true;
        }
    }
}
