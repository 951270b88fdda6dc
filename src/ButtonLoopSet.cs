using Rewired;

/// <summary>
/// One set of button states per update loop. A value is written into every loop's state, and a
/// state's effective value stays true until its loop clears the frame, so each loop sees a press
/// once even when the button is released before that loop runs.
/// </summary>
internal class ButtonLoopSet {

    private readonly State[] states;

    public State Current { get; private set; }

    public ButtonLoopSet(UpdateLoopType loop, int count) {
        this.states = new State[System.Enum.GetValues(typeof(UpdateLoopType)).Length];
        for (int i = 0; i < this.states.Length; i++) {
            this.states[i] = new State(count);
        }
        this.SetUpdateLoop(loop);
    }

    public void SetUpdateLoop(UpdateLoopType loop) {
        this.Current = this.states[(int)loop];
    }

    public void SetValue(int index, bool value, double time) {
        for (int i = 0; i < this.states.Length; i++) {
            this.states[i].SetValue(index, value);
        }
    }

    public class State {

        private readonly bool[] value;
        private readonly bool[] wasTrueThisFrame;
        public readonly bool[] effectiveValue;

        public State(int count) {
            this.value = new bool[count];
            this.wasTrueThisFrame = new bool[count];
            this.effectiveValue = new bool[count];
        }

        public void SetValue(int index, bool value) {
            this.value[index] = value;
            this.wasTrueThisFrame[index] |= value;
            this.effectiveValue[index] = this.wasTrueThisFrame[index];
        }

        public void ClearWasTrueThisFrame() {
            for (int i = 0; i < this.value.Length; i++) {
                this.wasTrueThisFrame[i] = false;
                this.effectiveValue[i] = this.value[i];
            }
        }
    }
}
