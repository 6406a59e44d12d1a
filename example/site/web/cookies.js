var objindex = 0;
try {
LMObjects[objindex++] = new LMObject("Text1", "text");
LMObjects[objindex++] = new LMObject("Button1", "button");
} catch (e) { }
