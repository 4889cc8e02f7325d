/*
 * Tracks joystick and controller input in two lists. CurrentInput holds what is still pressed or
 * set (buttons down, hats off centre, axes, touch points), and NewInput holds only the events
 * applied in the latest frame. Device events are first queued through JoystickInputQueue;
 * ProcessQueuedInputAndAdvanceFrame then copies them into NewInput and merges them into
 * CurrentInput by device, kind and index. OnButtonDown and OnButtonUp read NewInput, so they
 * report edges for one frame, while the held, axis and hat queries read CurrentInput. Init must
 * run before queuing, and Dispose releases all three lists.
 */
using System.Numerics;
using RalnoNia.Memory;
namespace RalnoNia;
public partial struct Joysticks {
    /// <summary>
    /// State entries keyed by Id, InputType and Comparable. An entry lives until a release, a
    /// centred hat, a touch Up or a Cleared event removes it; axis entries go only on Cleared.
    /// </summary>
    public ArenaList<DeviceInput> CurrentInput;
    /// <summary>
    /// The latest processed frame's events, in queue order; reset every frame.
    /// </summary>
    public ArenaList<DeviceInput> NewInput;
    public JoystickInputQueue InputQueue;

    public partial struct JoystickInputQueue {
        public ArenaList<DeviceInput> QueuedInputs;

        public unsafe void QueueButton(JoystickId id, uint buttonIndex, bool down){
            
                var input = new Joysticks.DeviceInput {InputType = JoystickInputType.Button, Id = id, Comparable = buttonIndex, Button = new Joysticks.DeviceInput.ButtonInput {Button = buttonIndex, IsDown = down}};
                QueuedInputs.Add(in input);
        }
        public unsafe void QueueAxis(JoystickId id, uint axisIndex, float value){
            var input = new Joysticks.DeviceInput { InputType = JoystickInputType.Axis, Id = id, 
                Comparable = axisIndex, Axis = new Joysticks.DeviceInput.AxisInput {Axis = axisIndex, Value = value}};
            QueuedInputs.Add(in input);
        }
        public unsafe void QueueHat(JoystickId id, uint hatIndex, JoystickHat value){
            var input = new Joysticks.DeviceInput { InputType = JoystickInputType.Hat, Id = id, 
                Comparable = hatIndex, Hat = new Joysticks.DeviceInput.HatInput {Hat = hatIndex, Value = value}};
            QueuedInputs.Add(in input);
        }
        public unsafe void QueueTouchpad(JoystickId id, uint touchpadIndex, byte finger, JoystickTouchpadInputType inputType, Vector2 position, float pressure){
            // Comparable packs the touchpad index into the low 32 bits and the finger above them,
            // so each finger is tracked on its own. For example, touchpad 1 with finger 2 gives 1
            // | (2 << 32) = 8589934593.
            var input = new Joysticks.DeviceInput { InputType = JoystickInputType.Touchpad, Id = id, 
                Comparable = touchpadIndex | ((ulong)finger << 32), 
                Touchpad = new Joysticks.DeviceInput.TouchpadInput {Touchpad = touchpadIndex, Finger = finger, InputType = inputType, Position = position, Pressure = pressure}};
            QueuedInputs.Add(in input);
        }
        /// <summary>
        /// When processed, this marker drops every CurrentInput entry of this device.
        /// </summary>
        public unsafe void QueueClear(JoystickId id){
            var input = new Joysticks.DeviceInput { InputType = JoystickInputType.Cleared, Id = id,
                Comparable = 0 };
            QueuedInputs.Add(in input);
        }

        public void Init(Gui gui)
        {
            // The queue starts with capacity 16, taken from the Gui's allocation context.
            QueuedInputs = ArenaList<DeviceInput>.Create(gui.InternalData.AllocationContext, 16);
        }

        public void Dispose()
        {
            QueuedInputs.Dispose();
        }
    }

    public void Init(Gui gui)
    {
        CurrentInput = ArenaList<DeviceInput>.Create(gui.InternalData.AllocationContext, 16);
        NewInput = ArenaList<DeviceInput>.Create(gui.InternalData.AllocationContext, 16);
        InputQueue.Init(gui);
    }
    public void Dispose() {
        CurrentInput.Dispose();
        NewInput.Dispose();
        InputQueue.Dispose();
    }
    public void AdvanceFrame(){
        // Clearing the edge events makes OnButtonDown and OnButtonUp report false until new input
        // is processed.
        NewInput.Reset();
    }
    public unsafe bool ProcessQueuedInputAndAdvanceFrame(){
        // With nothing queued the frame still advances, so last frame's edges do not repeat;
        // returning false tells the caller no input arrived.
        if (InputQueue.QueuedInputs.Count == 0) {
            AdvanceFrame();
            return false;
        }
        NewInput.Reset();
        // The raw events, presses and releases alike, stay in NewInput for the edge queries even
        // after the merge below removes entries from CurrentInput.
        for(int q = 0; q < InputQueue.QueuedInputs.Count; q++) NewInput.Add(InputQueue.QueuedInputs[q]);
        
        for(int i = 0; i < NewInput.Count; i++){
            ref var input = ref NewInput[i];
            int idx = -1;
            // Finds the existing entry for the same device, kind and index; idx stays -1 when the
            // input is new.
            for(int j = 0; j < CurrentInput.Count; j++){
                ref var curr = ref CurrentInput[j];
                if(curr.Id == input.Id
                    && curr.InputType == input.InputType
                    && curr.Comparable == input.Comparable)
                {
                    idx = j;
                    break;
                }
            }

            if(input.InputType == JoystickInputType.Button){
                // A press updates or adds the entry and a release removes it. A repeated press
                // therefore never makes a second entry, and releasing an unknown button does
                // nothing.
                if(input.Button.IsDown){
                    if(idx >= 0){
                        CurrentInput[idx].Button.IsDown = input.Button.IsDown;
                    }
                    else{
                        CurrentInput.Add(in input);
                    }
                }
                else{
                    if(idx >= 0){
                        CurrentInput.RemoveAt(idx);
                    }
                }
            }else if(input.InputType == JoystickInputType.Hat){
                // A centred hat (None) counts as released and removes the entry.
                if(input.Hat.Value != JoystickHat.None){
                    if(idx >= 0)
                        CurrentInput[idx].Hat.Value = input.Hat.Value;
                    else
                        CurrentInput.Add(in input);
                }
                else if(idx >= 0){
                    CurrentInput.RemoveAt(idx);
                }
            }else if(input.InputType == JoystickInputType.Axis){
                // Axes keep an entry for every value, zero included.
                if(idx >= 0)
                    CurrentInput[idx].Axis.Value = input.Axis.Value;
                else
                    CurrentInput.Add(in input);
            }else if(input.InputType == JoystickInputType.Touchpad){
                switch (input.Touchpad.InputType)
                {
                    case JoystickTouchpadInputType.Down: case JoystickTouchpadInputType.Move:
                        // Down and Move replace the whole entry, so position and pressure follow
                        // the latest event; Up removes the finger.
                        if(idx >= 0)
                            CurrentInput[idx] = input;
                        else CurrentInput.Add(in input);
                    break;
                    case JoystickTouchpadInputType.Up: if(idx >= 0) CurrentInput.RemoveAt(idx);
                        break;
                }
            }else if(input.InputType == JoystickInputType.Cleared){
                // Walking backwards keeps RemoveAt from shifting unvisited entries past the index.
                for(int j = (int)CurrentInput.Count - 1; j >= 0; j--){
                    if(CurrentInput[j].Id == input.Id){
                        CurrentInput.RemoveAt(j);
                    }
                }
            }
        }
        // Clearing the queue after the merge applies each event exactly once.
        InputQueue.QueuedInputs.Reset();
        return true;
    }
    public bool OnButtonDown(uint buttonIndex, JoystickFilter filter = JoystickFilter.Controller){
        for(int i = 0; i < NewInput.Count; i++){
            // Any passes every entry. Otherwise a Controller entry needs the Controller bit, a
            // Joystick entry needs the Joystick bit, and other device types always pass. With the
            // default Controller filter, an entry from a Joystick device is skipped.
            if(filter == JoystickFilter.Any || ((NewInput[i].Id.Type != JoystickType.Controller || (filter & JoystickFilter.Controller) != 0)
                && ((NewInput[i].Id.Type != JoystickType.Joystick) || (filter & JoystickFilter.Joystick) != 0)))
            {
                // Returns on the first matching press from any passing device in this frame.
                if(NewInput[i].InputType == JoystickInputType.Button
                    && NewInput[i].Button.Button == buttonIndex
                    && NewInput[i].Button.IsDown){
                        return true;
                }
            }
        }
        return false;
    }
    
    /// <summary>
    /// Same press check, but limited to one device and with no type filter.
    /// </summary>
    public bool OnButtonDown(JoystickId id, uint buttonIndex){
        for(int i = 0; i < NewInput.Count; i++){
            if(NewInput[i].InputType == JoystickInputType.Button
                && NewInput[i].Id == id
                && NewInput[i].Button.Button == buttonIndex
                && NewInput[i].Button.IsDown){
                    return true;
            }
        }
        return false;
    }

    public bool OnButtonUp(uint buttonIndex, JoystickFilter filter = JoystickFilter.Controller){
        for(int i = 0; i < NewInput.Count; i++){
            if(filter == JoystickFilter.Any || ((NewInput[i].Id.Type != JoystickType.Controller || (filter & JoystickFilter.Controller) != 0)
                && ((NewInput[i].Id.Type != JoystickType.Joystick) || (filter & JoystickFilter.Joystick) != 0)))
            {
                // A release is a button event with IsDown false, seen only in the frame it was
                // processed.
                if(NewInput[i].InputType == JoystickInputType.Button
                    && NewInput[i].Button.Button == buttonIndex
                    && !NewInput[i].Button.IsDown){
                        return true;
                }
            }
        }
        return false;
    }

    public bool OnButtonUp(JoystickId id, uint buttonIndex)
    {
        for (int i = 0; i < NewInput.Count; i++)
        {
            if(NewInput[i].InputType == JoystickInputType.Button
                  && NewInput[i].Id == id
                  && NewInput[i].Button.Button == buttonIndex
                  && !NewInput[i].Button.IsDown){
                return true;
            }
        }
        return false;
    }
    
    public bool GetButtonHeld(uint buttonIndex, JoystickFilter filter = JoystickFilter.Controller){
        // Reads held state, so this stays true every frame from press to release.
        for(int i = 0; i < CurrentInput.Count; i++){
            if(filter == JoystickFilter.Any || ((CurrentInput[i].Id.Type != JoystickType.Controller || (filter & JoystickFilter.Controller) != 0)
                                                && ((CurrentInput[i].Id.Type != JoystickType.Joystick) || (filter & JoystickFilter.Joystick) != 0)))
            {
                ref var input = ref CurrentInput[i];
                if(input.InputType == JoystickInputType.Button
                    && input.Button.Button == buttonIndex
                    && input.Button.IsDown){
                        return true;
                }
            }
        }
        return false;
    }
    
    public bool GetButtonHeld(JoystickId id, uint buttonIndex){
        for(int i = 0; i < CurrentInput.Count; i++){
            ref var input = ref CurrentInput[i];
            if(input.InputType == JoystickInputType.Button
                && input.Id == id
                && input.Button.Button == buttonIndex
                && input.Button.IsDown){
                    return true;
            }
        }
        return false;
    }
    
    public float GetAxisValue(uint axisIndex, JoystickFilter filter = JoystickFilter.Controller){
        for(int i = 0; i < CurrentInput.Count; i++){
            if(filter == JoystickFilter.Any || ((CurrentInput[i].Id.Type != JoystickType.Controller || (filter & JoystickFilter.Controller) != 0)
                                                && ((CurrentInput[i].Id.Type != JoystickType.Joystick) || (filter & JoystickFilter.Joystick) != 0)))
            {
                ref var input = ref CurrentInput[i];
                if(input.InputType == JoystickInputType.Axis
                    && input.Axis.Axis == axisIndex){
                        // With several matching devices, the first in list order wins; 0 comes
                        // back when none matches.
                        return input.Axis.Value;
                }
            }
        }
        return 0;
    }
    
    public float GetAxisValue(JoystickId id, uint axisIndex){
        for(int i = 0; i < CurrentInput.Count; i++){
            ref var input = ref CurrentInput[i];
            if(input.InputType == JoystickInputType.Axis
                && input.Id == id
                && input.Axis.Axis == axisIndex){
                    return input.Axis.Value;
            }
        }
        return 0;
    }
    
    /// <summary>
    /// No device-type filter applies, so any device's hat with this index matches.
    /// </summary>
    public JoystickHat GetHatValue(uint hatIndex){
        for(int i = 0; i < CurrentInput.Count; i++){
            ref var input = ref CurrentInput[i];
            if(input.InputType == JoystickInputType.Hat
                && input.Hat.Hat == hatIndex){
                    return input.Hat.Value;
            }
        }
        return JoystickHat.None;
    }
    
    public JoystickHat GetHatValue(JoystickId id, uint hatIndex){
        for(int i = 0; i < CurrentInput.Count; i++){
            ref var input = ref CurrentInput[i];
            if(input.InputType == JoystickInputType.Hat
                && input.Id == id
                && input.Hat.Hat == hatIndex){
                    return input.Hat.Value;
            }
        }
        return JoystickHat.None;
    }
}
