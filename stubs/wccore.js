// Placeholder for wccore.js, the WebCreator webpack bundle that ships with the editor (stand-in).
