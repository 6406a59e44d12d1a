// Placeholder for mccore.js, the jQuery Mobile webpack bundle that ships with the editor (stand-in).
