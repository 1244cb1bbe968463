/*
 * Builds the factory preset bank for the Plucktopus device. BuildAll calls the local Add once per
 * preset, and Add hands a fresh device from PlucktopusModule.BuildDevice to a lambda that sets
 * parameters through the helper methods. PresetMath then captures the device's values and target
 * type into a Preset. The helpers take musical units such as semitones, cents, dB, Hz and seconds
 * and map them onto 0..1 parameter values. Each Guid comes from a running counter, so the order of
 * the Add calls fixes every preset's Id.
 */
namespace Selbevex.Audio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Selbevex.Core;
    
    public static class PlucktopusPresets
    {
        /// <summary>
        /// Folder names are stored as each preset's Category, so changing a string here moves
        /// presets into a different category.
        /// </summary>
        private const string Basics="Basics";
        private const string Guitars="Guitars";
        private const string Basses="Basses";
        private const string Keys="Keys & Plucked Keys";
        private const string Mallets="Mallets & Tuned Percussion";
        private const string Harps="Harps & Zithers";
        private const string Bells="Bells & Metal";
        private const string Pads="Beds & Drones";
        private const string Motion="FX & Unreal";
        /// <summary>
        /// Written unchanged to the "Excite" component by Str; the default excite argument of 0 is
        /// the same as Pluck.
        /// </summary>
        private const float Pluck=0f,Strike=1f;
        /// <summary>
        /// Filt writes these values straight to "Filter Kind" without normalising them, unlike
        /// every other Filt argument.
        /// </summary>
        private const float LowPass=0f,HighPass=1f,BandPass=2f,Notch=3f;
        
        public static List<Preset> BuildAll()
        {
            var bank=new List<Preset>();
            // Add pre-increments this counter, so the first preset gets index 1 and the last gets
            // index 60.
            int id=0;
            // The local function captures both bank and id, which is why inserting or removing an
            // Add call shifts the Id of every preset after it.
            void Add(string folder,string name,Action<ChainDevice> tune)=>bank.Add(Build(NextId(++id),folder,name,tune));
            
            // Basics
            Add(Basics,"Init String",d=>{Str(d,0.8f,0.3f,0.5f,Pluck);Out(d,0.255f);});
            Add(Basics,"Two Strings",d=>{Str(d,0.8f,0.25f,0.3f);Two(d,0.8f,0f,7f,0.75f);Pick(d,0.2f,0.6f);Out(d,0.176f);});
            Add(Basics,"Muted",d=>{Str(d,0.18f,0.8f,0.12f);Two(d,0.3f,0f,4f,0.15f);Pick(d,0.5f,0.8f);Out(d,0.336f);});
            // Strike is passed as the fourth argument, so it sets Excite; position 0.2 becomes
            // Position 0.4 after Str doubles it.
            Add(Basics,"Struck Not Plucked",d=>{Str(d,0.7f,0.35f,0.2f,Strike);Pick(d,0.05f,0.6f);Body(d,3,0.3f,0.2f);Out(d,0.144f);});
            
            // Guitars
            Add(Guitars,"Nylon",d=>{Str(d,0.62f,0.45f,0.22f);Two(d,0.35f,0f,5f,0.55f);Pick(d,0.18f,0.35f);Body(d,6,0.35f,0.25f);Out(d,0.156f);});
            // Body 8 dB maps to (8+12)/24 ≈ 0.833. Filt's cutoff of 5000 Hz maps to
            // (5000-60)/15940 ≈ 0.31.
            Add(Guitars,"Steel String",d=>{Str(d,0.7f,0.34f,0.19f);Two(d,0.32f,0f,6f,0.64f);Pick(d,0.4f,0.7f);Body(d,8,0.22f,0.12f);Filt(d,LowPass,5000f,0.7f,0.35f);Fx(d,0f,0.19f,0.3f,0f,0.3f,0.06f);Out(d,0.139f);});
            // Twelve semitones maps to (12+24)/48 = 0.75 on String 2 Semis, and 17 cents maps to
            // 17/30 ≈ 0.567 on String 2 Detune.
            Add(Guitars,"Twelve String",d=>{Str(d,0.88f,0.1f,0.11f);Two(d,0.95f,12f,17f,0.84f);Pick(d,0.5f,0.95f);Body(d,-2,0.6f,0.4f);Fx(d,0.45f,0.19f,0.3f,0f,0.7f,0.3f);Out(d,0.101f);});
            Add(Guitars,"Jazz Box",d=>{Str(d,0.7f,0.58f,0.32f);Two(d,0.3f,0f,4f,0.6f);Pick(d,0.12f,0.25f);Body(d,9,0.4f,0.3f);Filt(d,LowPass,2600f,0.7f,0.35f);Out(d,0.089f);});
            Add(Guitars,"Bridge Pickup",d=>{Str(d,0.72f,0.16f,0.04f);Two(d,0.4f,0f,6f,0.7f);Pick(d,0.55f,0.9f);Body(d,-6,0.2f,0.12f);Out(d,0.17f);});
            Add(Guitars,"Harmonics",d=>{Str(d,0.88f,0.1f,0.5f,Strike);Two(d,0.45f,12f,3f,0.85f);Pick(d,0.08f,0.5f);Filt(d,HighPass,500f,0.7f,0.4f);Body(d,-4,0.3f,0.2f);Fx(d,0f,0.19f,0.3f,0f,0.7f,0.35f);Out(d,0.24f);});
            Add(Guitars,"Strummer",d=>{Str(d,0.66f,0.3f,0.25f);Two(d,0.62f,0f,13f,0.62f);Pick(d,0.5f,0.7f);Body(d,5,0.35f,0.22f);Fx(d,0.25f,0.19f,0.3f,0f,0.5f,0.12f);Out(d,0.15f);});
            // Only this preset calls Glide. 0.14 seconds maps to 0.07 on the 0..2 second range.
            Add(Guitars,"Slide",d=>{Str(d,0.85f,0.4f,0.18f);Two(d,0.25f,0f,9f,0.8f);Pick(d,0.06f,0.3f);Body(d,7,0.5f,0.3f);Glide(d,0.14f);Fx(d,0f,0.19f,0.3f,0f,0.6f,0.28f);Out(d,0.086f);});
            
            // Basses
            Add(Basses,"Finger Bass",d=>{Str(d,0.72f,0.55f,0.2f);Two(d,0.2f,0f,3f,0.6f);Pick(d,0.14f,0.25f);Body(d,8,0.2f,0.1f);Filt(d,LowPass,2200f,0.7f,0.2f);Out(d,0.189f);});
            Add(Basses,"Pick Bass",d=>{Str(d,0.68f,0.3f,0.08f);Two(d,0.22f,0f,5f,0.55f);Pick(d,0.6f,0.85f);Body(d,4,0.15f,0.08f);Out(d,0.22f);});
            Add(Basses,"Muted Thumb",d=>{Str(d,0.22f,0.75f,0.28f,Strike);Two(d,0.15f,0f,2f,0.2f);Pick(d,0.2f,0.2f);Body(d,10,0.15f,0.08f);Out(d,0.181f);});
            Add(Basses,"Upright",d=>{Str(d,0.5f,0.68f,0.35f);Two(d,0.28f,0f,7f,0.45f);Pick(d,0.25f,0.2f);Body(d,12,0.45f,0.28f);Filt(d,LowPass,1500f,0.7f,0.25f);Out(d,0.148f);});
            // -12 semitones normalises to 0.25, which puts the second string an octave below the
            // first.
            Add(Basses,"Sub Kalimba",d=>{Str(d,0.44f,0.82f,0.34f,Strike);Two(d,0.18f,-12f,3f,0.3f);Pick(d,0.05f,0.15f);Body(d,10,0.22f,0.12f);Filt(d,LowPass,900f,0.7f,0.25f);Out(d,0.135f);});
            // Filt is called without keyTrack here, so Key Track takes the default 0.3. A
            // resonance of 3 maps to (3-0.5)/7.5 ≈ 0.333.
            Add(Basses,"Buzz Bass",d=>{Str(d,0.8f,0.08f,0.03f);Two(d,0.5f,0f,18f,0.75f);Pick(d,0.7f,0.95f);Filt(d,BandPass,900f,3f);Body(d,-3,0.3f,0.2f);Out(d,0.158f);});
            
            // Keys
            Add(Keys,"Harpsichord",d=>{Str(d,0.42f,0.12f,0.1f);Two(d,0.55f,0f,4f,0.4f);Pick(d,0.55f,0.9f);Body(d,2,0.35f,0.22f);Out(d,0.165f);});
            Add(Keys,"Clav",d=>{Str(d,0.3f,0.2f,0.06f);Two(d,0.3f,0f,3f,0.28f);Pick(d,0.65f,0.95f);Filt(d,BandPass,1800f,2.2f,0.5f);Body(d,0,0.2f,0.1f);Out(d,0.24f);});
            Add(Keys,"Piano Frame",d=>{Str(d,0.85f,0.38f,0.14f,Strike);Two(d,0.6f,0f,3f,0.82f);Pick(d,0.16f,0.45f);Body(d,7,0.5f,0.25f);Out(d,0.055f);});
            // Filt uses its defaults here, resonance 0.7 and key track 0.3. 400 Hz maps to only
            // about 0.021 because the cutoff scale is linear.
            Add(Keys,"Toy Piano",d=>{Str(d,0.35f,0.3f,0.42f,Strike);Two(d,0.4f,12f,12f,0.3f);Pick(d,0.3f,0.85f);Filt(d,HighPass,400f);Body(d,-8,0.2f,0.15f);Out(d,0.404f);});
            Add(Keys,"Cimbalom",d=>{Str(d,0.9f,0.28f,0.16f,Strike);Two(d,0.75f,0f,14f,0.88f);Pick(d,0.22f,0.6f);Body(d,5,0.55f,0.3f);Out(d,0.034f);});
            Add(Keys,"Prepared",d=>{Str(d,0.45f,0.85f,0.07f,Strike);Two(d,0.65f,7f,22f,0.3f);Pick(d,0.45f,0.95f);Filt(d,Notch,1200f,4f,0.2f);Body(d,-10,0.25f,0.2f);Out(d,0.3f);});
            Add(Keys,"Music Box",d=>{Str(d,0.55f,0.22f,0.48f,Strike);Two(d,0.3f,19f,5f,0.5f);Pick(d,0.12f,0.7f);Filt(d,HighPass,700f,0.7f,0.35f);Fx(d,0f,0.19f,0.3f,0f,0.6f,0.3f);Out(d,0.3f);});
            
            // Mallets and tuned percussion
            Add(Mallets,"Marimba",d=>{Str(d,0.3f,0.62f,0.5f,Strike);Two(d,0.4f,12f,2f,0.25f);Pick(d,0.1f,0.3f);Body(d,9,0.35f,0.22f);Out(d,0.072f);});
            Add(Mallets,"Vibraphone",d=>{Str(d,0.82f,0.55f,0.5f,Strike);Two(d,0.35f,12f,3f,0.8f);Pick(d,0.04f,0.25f);Body(d,4,0.55f,0.3f);Fx(d,0.5f,0.19f,0.3f,0f,0.5f,0.12f);Out(d,0.066f);});
            Add(Mallets,"Xylophone",d=>{Str(d,0.16f,0.35f,0.5f,Strike);Two(d,0.45f,12f,8f,0.14f);Pick(d,0.35f,0.9f);Filt(d,HighPass,500f);Body(d,-2,0.2f,0.15f);Out(d,0.407f);});
            Add(Mallets,"Kalimba",d=>{Str(d,0.48f,0.5f,0.38f);Two(d,0.2f,0f,9f,0.42f);Pick(d,0.3f,0.55f);Body(d,8,0.25f,0.2f);Out(d,0.189f);});
            Add(Mallets,"Wood Block",d=>{Str(d,0.05f,0.12f,0.06f,Strike);Two(d,0.55f,15f,26f,0.04f);Pick(d,0.8f,1f);Filt(d,HighPass,1100f,0.7f,0.25f);Body(d,-10,0.1f,0.05f);Out(d,0.5f);});
            Add(Mallets,"Glockenspiel",d=>{Str(d,0.7f,0.06f,0.5f,Strike);Two(d,0.5f,19f,4f,0.65f);Pick(d,0.15f,0.95f);Filt(d,HighPass,900f,0.7f,0.4f);Fx(d,0f,0.19f,0.3f,0f,0.55f,0.25f);Out(d,0.289f);});
            Add(Mallets,"Log Drum",d=>{Str(d,0.42f,0.93f,0.5f,Strike);Two(d,0.35f,-12f,4f,0.38f);Pick(d,0.06f,0.1f);Body(d,12,0.45f,0.35f);Filt(d,LowPass,700f,0.7f,0.2f);Out(d,0.042f);});
            Add(Harps,"Concert Harp",d=>{Str(d,0.92f,0.33f,0.28f);Two(d,0.3f,0f,4f,0.9f);Pick(d,0.12f,0.4f);Body(d,6,0.6f,0.32f);Out(d,0.109f);});
            Add(Harps,"Koto",d=>{Str(d,0.6f,0.52f,0.5f);Two(d,0.8f,5f,3f,0.56f);Pick(d,0.62f,0.4f);Body(d,11,0.55f,0.34f);Filt(d,BandPass,1500f,1.8f,0.4f);Out(d,0.057f);});
            Add(Harps,"Autoharp",d=>{Str(d,0.8f,0.42f,0.2f);Two(d,0.7f,7f,15f,0.75f);Pick(d,0.35f,0.65f);Body(d,7,0.45f,0.3f);Out(d,0.107f);});
            Add(Harps,"Dulcimer",d=>{Str(d,0.68f,0.26f,0.13f,Strike);Two(d,0.65f,0f,16f,0.66f);Pick(d,0.28f,0.7f);Body(d,5,0.4f,0.26f);Out(d,0.074f);});
            Add(Harps,"Banjo",d=>{Str(d,0.4f,0.14f,0.06f);Two(d,0.4f,0f,6f,0.36f);Pick(d,0.6f,0.92f);Body(d,-11,0.18f,0.12f);Out(d,0.2f);});
            Add(Harps,"Oud",d=>{Str(d,0.6f,0.5f,0.24f);Two(d,0.6f,-12f,8f,0.58f);Pick(d,0.38f,0.55f);Body(d,10,0.4f,0.28f);Filt(d,LowPass,3200f,0.7f,0.35f);Out(d,0.124f);});
            Add(Harps,"Zither Wash",d=>{Str(d,0.95f,0.2f,0.33f);Two(d,0.8f,12f,20f,0.92f);Pick(d,0.1f,0.5f);Body(d,2,0.8f,0.45f);Fx(d,0.35f,0.28f,0.4f,0.22f,0.5f,0.12f);Out(d,0.104f);});
            
            // Bells and metal
            Add(Bells,"Tubular",d=>{Str(d,0.94f,0.1f,0.17f,Strike);Two(d,0.6f,7f,5f,0.9f);Pick(d,0.2f,0.8f);Body(d,-5,0.7f,0.4f);Out(d,0.058f);});
            Add(Bells,"Hand Bell",d=>{Str(d,0.86f,0.16f,0.5f,Strike);Two(d,0.7f,19f,9f,0.8f);Pick(d,0.24f,0.9f);Filt(d,HighPass,350f);Fx(d,0f,0.19f,0.3f,0f,0.65f,0.3f);Out(d,0.16f);});
            Add(Bells,"Gamelan",d=>{Str(d,0.78f,0.24f,0.09f,Strike);Two(d,0.85f,3f,26f,0.7f);Pick(d,0.3f,0.75f);Body(d,6,0.5f,0.3f);Out(d,0.041f);});
            Add(Bells,"Anvil",d=>{Str(d,0.5f,0.05f,0.02f,Strike);Two(d,0.9f,14f,28f,0.45f);Pick(d,0.7f,1f);Filt(d,HighPass,1200f,0.7f,0.2f);Body(d,-12,0.3f,0.2f);Out(d,0.292f);});
            Add(Bells,"Steel Drum",d=>{Str(d,0.62f,0.18f,0.44f,Strike);Two(d,0.85f,19f,15f,0.58f);Pick(d,0.4f,0.85f);Body(d,1,0.5f,0.32f);Filt(d,HighPass,250f);Out(d,0.18f);});
            // The Amp envelope works in seconds on a 0..10 range. Attack 0.35 becomes 0.035, decay
            // 9 becomes 0.9 and release 1.4 becomes 0.14; sustain 1 stays 1.
            Add(Bells,"Singing Bowl",d=>{Str(d,0.97f,0.42f,0.5f,Strike);Two(d,0.5f,7f,16f,0.95f);Pick(d,0.02f,0.2f);Amp(d,0.35f,9f,1f,1.4f);Body(d,5,0.85f,0.45f);Out(d,0.046f);});
            
            // Pads and drones
            Add(Pads,"String Bed",d=>{Str(d,0.96f,0.5f,0.3f);Two(d,0.85f,0f,12f,0.95f);Pick(d,0.02f,0.3f);Amp(d,0.7f,9f,1f,1.6f);Body(d,6,0.85f,0.5f);Fx(d,0.5f,0.19f,0.3f,0f,0.9f,0.45f);Out(d,0.099f);});
            Add(Pads,"Glass Bed",d=>{Str(d,0.93f,0.14f,0.5f,Strike);Two(d,0.7f,12f,7f,0.9f);Pick(d,0.02f,0.6f);Amp(d,1.1f,9f,1f,2f);Filt(d,HighPass,300f);Fx(d,0.4f,0.19f,0.3f,0f,0.95f,0.5f);Out(d,0.629f);});
            Add(Pads,"Deep Drone",d=>{Str(d,0.99f,0.66f,0.4f);Two(d,0.8f,-12f,5f,0.98f);Pick(d,0.02f,0.2f);Amp(d,1.6f,9f,1f,2.4f);Body(d,11,0.9f,0.4f);Filt(d,LowPass,1400f,0.7f,0.2f);Out(d,0.106f);});
            // Delay time 0.42 s maps to (0.42-0.001)/1.999 ≈ 0.21, and feedback 0.5 maps to
            // 0.5/0.95 ≈ 0.526.
            Add(Pads,"Fifths Bed",d=>{Str(d,0.94f,0.36f,0.26f);Two(d,0.9f,7f,9f,0.93f);Pick(d,0.03f,0.4f);Amp(d,0.9f,9f,1f,1.8f);Body(d,2,0.8f,0.42f);Fx(d,0f,0.42f,0.5f,0.28f,0.5f,0.12f);Out(d,0.12f);});
            Add(Pads,"Halo",d=>{Str(d,0.9f,0.08f,0.5f,Strike);Two(d,0.6f,24f,6f,0.86f);Pick(d,0.02f,0.7f);Amp(d,1.3f,9f,1f,2.2f);Filt(d,BandPass,2400f,1.6f,0.4f);Fx(d,0.3f,0.19f,0.3f,0f,0.95f,0.55f);Out(d,0.397f);});
            Add(Pads,"Rust",d=>{Str(d,0.88f,0.78f,0.05f);Two(d,0.85f,1f,29f,0.84f);Pick(d,0.06f,0.3f);Amp(d,0.8f,9f,1f,1.6f);Body(d,-7,0.75f,0.4f);Out(d,0.24f);});
            
            // Motion and unreal
            Add(Motion,"Infinite",d=>{Str(d,1f,0.02f,0.5f);Two(d,0.6f,12f,2f,1f);Pick(d,0.1f,0.6f);Fx(d,0f,0.66f,0.6f,0.3f,0.95f,0.4f);Out(d,0.1f);});
            Add(Motion,"Snap",d=>{Str(d,0.04f,0.3f,0.02f);Two(d,0.6f,5f,25f,0.03f);Pick(d,0.85f,1f);Filt(d,HighPass,800f,0.7f,0.2f);Out(d,0.206f);});
            // 30 cents is the top of the detune range, so String 2 Detune is set to 1.
            Add(Motion,"Detuned Ghost",d=>{Str(d,0.9f,0.45f,0.44f,Strike);Two(d,0.95f,6f,30f,0.88f);Pick(d,0.05f,0.35f);Amp(d,0.5f,9f,1f,1.5f);Filt(d,Notch,900f,5f,0.3f);Fx(d,0.6f,0.19f,0.3f,0f,0.9f,0.5f);Out(d,0.03f);});
            Add(Motion,"Scrape",d=>{Str(d,0.35f,0.92f,0.01f);Two(d,0.8f,2f,30f,0.3f);Pick(d,0.95f,0.85f);Body(d,-12,0.25f,0.2f);Out(d,0.4f);});
            Add(Motion,"Cavern",d=>{Str(d,0.82f,0.7f,0.36f,Strike);Two(d,0.55f,-7f,18f,0.78f);Pick(d,0.08f,0.25f);Amp(d,0.2f,9f,1f,2.5f);Body(d,9,1f,0.6f);Fx(d,0f,0.75f,0.62f,0.35f,1f,0.6f);Out(d,0.013f);});
            // The list order follows the Add calls above, grouped by folder.
            return bank;
        }
        
        /// <summary>
        /// The counter is formatted as twelve lowercase hex digits after a fixed prefix, so index
        /// 26 ends in 00000000001a. The same index produces the same Guid on every run.
        /// </summary>
        private static Guid NextId(int index)=>Guid.Parse($"79dfa511-3000-4000-8000-{index:x12}");
        
        /// <summary>
        /// Each preset gets its own device, so settings never carry over between presets. Any
        /// parameter the lambda leaves alone keeps the value BuildDevice gave it. The lambda must
        /// run before CaptureValues so the captured values include the preset's settings.
        /// </summary>
        private static Preset Build(Guid id,string folder,string name,Action<ChainDevice> tune)
        {
            ChainDevice device=PlucktopusModule.BuildDevice();
            tune(device);
            return new Preset{Id=id,Name=name,Category=folder,TargetTypeId=PresetMath.ResolveTargetTypeId(device),
                Values=PresetMath.CaptureValues(device)};
        }
        
        /// <summary>
        /// Finds the first component whose Name matches exactly and writes its "value" parameter.
        /// First throws InvalidOperationException if no component has that name, which makes a
        /// misspelled name fail inside BuildAll.
        /// </summary>
        private static void Set(ChainDevice device,string component,float value){device.Components.First(c=>c.Name==component).Params["value"]=value;}
        /// <summary>
        /// Linear map from [min,max] to 0..1, with out-of-range input clamped; for example
        /// Norm(-12,-24,24) = 0.25 and Norm(40,-24,24) = 1. Every caller passes distinct bounds.
        /// </summary>
        private static float Norm(float value,float min,float max)=>Math.Clamp((value-min)/(max-min),0f,1f);
        
        /// <summary>
        /// Position accepts 0..0.5 and is doubled onto 0..1, so 0.3 becomes 0.6 and anything above
        /// 0.5 becomes 1. Decay and damping are already 0..1 and are only clamped.
        /// </summary>
        private static void Str(ChainDevice d,float decay,float damping,float position=.5f,float excite=0)
        {
            Set(d,"Excite",excite);
            Set(d,"Decay",Math.Clamp(decay,0f,1f));
            Set(d,"Damping",Math.Clamp(damping,0f,1f));
            Set(d,"Position",Math.Clamp(position,0f,.5f)*2f);
        }
        /// <summary>
        /// Semitones cover ±24, so 0 maps to 0.5, and cents cover 0..30, so the default 6 maps to
        /// 0.2. Level and decay are clamped 0..1 values.
        /// </summary>
        private static void Two(ChainDevice d,float level,float semis=0,float cents=6,float decay=.5f)
        {
            Set(d,"String 2 Level",Math.Clamp(level,0f,1f));
            Set(d,"String 2 Semis",Norm(semis,-24f,24f));
            Set(d,"String 2 Detune",Norm(cents,0f,30f));
            Set(d,"String 2 Decay",Math.Clamp(decay,0f,1f));
        }
        /// <summary>
        /// Both values are clamped 0..1 with no unit conversion; calling Pick without tone uses
        /// 0.6.
        /// </summary>
        private static void Pick(ChainDevice d,float level,float tone=.6f)
        {
            Set(d,"Pick Level",Math.Clamp(level,0f,1f));
            Set(d,"Pick Tone",Math.Clamp(tone,0f,1f));
        }
        /// <summary>
        /// Gain in dB covers ±12, so 0 dB maps to 0.5, as in the Clav preset, and -12 maps to 0.
        /// Size and mix are clamped 0..1.
        /// </summary>
        private static void Body(ChainDevice d,float db,float size=.3f,float mix=.2f)
        {
            Set(d,"Body",Norm(db,-12f,12f));
            Set(d,"Body Size",Math.Clamp(size,0f,1f));
            Set(d,"Body Mix",Math.Clamp(mix,0f,1f));
        }
        /// <summary>
        /// Cutoff is normalised linearly over 60..16000 Hz and resonance over 0.5..8, so the
        /// default resonance of 0.7 maps to about 0.027.
        /// </summary>
        private static void Filt(ChainDevice d,float kind,float hz,float res=.7f,float keyTrack=.3f)
        {
            Set(d,"Filter Kind",kind);
            Set(d,"Cutoff",Norm(hz,60f,16000f));
            Set(d,"Resonance",Norm(res,0.5f,8f));
            Set(d,"Key Track",Math.Clamp(keyTrack,0f,1f));
        }
        /// <summary>
        /// Attack, decay and release are seconds on a 0..10 range; sustain is a 0..1 level. All
        /// four stage parameters are written on every call.
        /// </summary>
        private static void Amp(ChainDevice d,float a,float dec,float s,float r)
        {
            Set(d,"Amp Attack",Norm(a,0f,10f));
            Set(d,"Amp Decay",Norm(dec,0f,10f));
            Set(d,"Amp Sustain",Math.Clamp(s,0f,1f));
            Set(d,"Amp Release",Norm(r,0f,10f));
        }
        /// <summary>
        /// Delay time covers 0.001..2 s, so the default 0.19 maps to about 0.095. Feedback covers
        /// 0..0.95, so 0.3 maps to about 0.316. The chorus, delay mix and reverb values are clamped
        /// 0..1.
        /// </summary>
        private static void Fx(ChainDevice d,float chorus=0,float delayTime=.19f,float delayFeedback=.3f,float delayMix=0,
            float reverbSize=.5f,float reverbMix=.12f)
        {
            Set(d,"Chorus Mix",Math.Clamp(chorus,0f,1f));
            Set(d,"Delay Time",Norm(delayTime,0.001f,2f));
            Set(d,"Delay Feedback",Norm(delayFeedback,0f,0.95f));
            Set(d,"Delay Mix",Math.Clamp(delayMix,0f,1f));
            Set(d,"Reverb Size",Math.Clamp(reverbSize,0f,1f));
            Set(d,"Reverb Mix",Math.Clamp(reverbMix,0f,1f));
        }
        /// <summary>
        /// Seconds over 0..2, so 1 s maps to 0.5.
        /// </summary>
        private static void Glide(ChainDevice d,float seconds)=>Set(d,"Glide",Norm(seconds,0f,2f));
        /// <summary>
        /// Output Level is only clamped, not converted, so each preset's value in BuildAll is the
        /// stored level itself.
        /// </summary>
        private static void Out(ChainDevice d,float level)=>Set(d,"Output Level",Math.Clamp(level,0f,1f));
    }
}
