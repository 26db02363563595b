# Stand-in for the tzdata package that the bundled app ships (Debian serves none); zoneinfo reads the system zones.
__version__ = "0+stub"
