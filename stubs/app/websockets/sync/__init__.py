# Stand-in for the websockets package that the bundled app ships (Debian's has no sync.client).
