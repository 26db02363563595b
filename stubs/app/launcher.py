# Stand-in for the bundled app's entry point, which this repository does not hold: it prints the
# arguments it got, so a run shows what the launcher passed.
import json, sys
print("Connecting PC (stand-in) args: " + json.dumps(sys.argv[1:], ensure_ascii=False))
