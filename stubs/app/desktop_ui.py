# Stand-in for one of the bundled app's own modules, which this repository does not hold.
