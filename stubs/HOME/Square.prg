MODULE Square
  PROC main()
    MoveL *, v200, fine, tool0;
    MoveL *, v200, fine, tool0;
    MoveL *, v200, fine, tool0;
    MoveL *, v200, fine, tool0;
  ENDPROC
ENDMODULE
